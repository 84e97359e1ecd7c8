using System.Text.Json;
using CalvoRia.Modules.Statements.Application;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure.Mqtt.Messages;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Statements.Features.Statements.Handlers;

/// <summary>
/// Handler for publishing StatementGeneratedEvent to MQTT.
/// This handler subscribes to the StatementGeneratedEvent and publishes it to the MQTT broker
/// for downstream services (e.g., AdaptiveFunding) to consume.
/// </summary>
public sealed class MqttStatementGeneratedEventHandler : IIntegrationEventHandler<StatementGeneratedEvent>
{
    private readonly IMqttPublisher _mqttPublisher;
    private readonly IStatementDbContext _dbContext;
    private readonly MqttSettings _mqttSettings;
    private readonly ILogger<MqttStatementGeneratedEventHandler> _logger;

    public MqttStatementGeneratedEventHandler(
        IMqttPublisher mqttPublisher,
        IStatementDbContext dbContext,
        IOptions<MqttSettings> mqttSettings,
        ILogger<MqttStatementGeneratedEventHandler> logger)
    {
        _mqttPublisher = mqttPublisher;
        _dbContext = dbContext;
        _mqttSettings = mqttSettings.Value;
        _logger = logger;
    }

    public async Task HandleAsync(StatementGeneratedEvent @event, CancellationToken cancellationToken = default)
    {
        // When publishing is disabled the event is dropped without a retry, so announcements are
        // not sent later if publishing is turned on.
        if (!_mqttSettings.Enabled)
        {
            _logger.LogDebug(
                "MQTT publishing is disabled. Skipping publish for workflow {WorkflowId}",
                @event.WorkflowId);
            return;
        }

        try
        {
            // Use AsNoTracking to avoid unnecessary change tracking overhead
            // and conflicts with other concurrent operations on tracked entities
            var workflow = await _dbContext.StatementWorkflows
                .AsNoTracking()
                .FirstOrDefaultAsync(w => w.Id == @event.WorkflowId, cancellationToken);

            if (workflow == null)
            {
                _logger.LogWarning(
                    "Workflow {WorkflowId} not found. Cannot publish MQTT event.",
                    @event.WorkflowId);
                return;
            }

            // Parse the generated statement JSON to extract metadata
            var accountsCount = 0;
            decimal totalAmount = 0;

            // Missing, blank or unparsable JSON still publishes a message, with zero accounts and
            // zero total amount.
            if (!string.IsNullOrWhiteSpace(workflow.GeneratedStatementJson))
            {
                try
                {
                    using var jsonDocument = JsonDocument.Parse(workflow.GeneratedStatementJson);
                    var root = jsonDocument.RootElement;

                    // Extract count of accounts if present
                    if (root.TryGetProperty("AccountsCount", out var accountsCountElement))
                        accountsCount = accountsCountElement.GetInt32();

                    // Extract total amount if present (optional)
                    if (root.TryGetProperty("TotalAmount", out var totalAmountElement))
                        totalAmount = totalAmountElement.GetDecimal();
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to parse statement JSON for workflow {WorkflowId}. Using default values.",
                        @event.WorkflowId);
                }
            }

            // Create a message DTO for MQTT serialization
            var message = new StatementGeneratedMessage
            {
                WorkflowId = @event.WorkflowId,
                TenantId = "default-tenant",
                PeriodYear = @event.PeriodYear,
                PeriodMonth = @event.PeriodMonth,
                AccountsCount = accountsCount,
                TotalAmount = totalAmount,
                GeneratedAt = DateTime.UtcNow,
                EventType = "StatementGenerated"
            };

            // Serialize the message
            var messageJson = JsonSerializer.Serialize(message, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            // Get the topic from configuration and replace placeholder with actual tenant ID
            var topicTemplate = _mqttSettings.GetTopic("Statements", "{tenant}.debtors.statements");
            // A null template falls back to the default-tenant topic; a configured template
            // without the {tenant} placeholder is used exactly as given.
            var topic = topicTemplate?.Replace("{tenant}", message.TenantId) ?? "default-tenant.debtors.statements";

            // Publish the message to MQTT
            await _mqttPublisher.PublishAsync(topic, messageJson, cancellationToken);

            _logger.LogInformation(
                "Published StatementGeneratedEvent to MQTT topic {Topic} for workflow {WorkflowId} (Period: {Year}-{Month})",
                topic,
                @event.WorkflowId,
                @event.PeriodYear,
                @event.PeriodMonth);
        }
        catch (Exception ex)
        {
            // Log the error but don't fail the entire event processing
            // This allows statement generation to succeed even if MQTT is temporarily unavailable
            _logger.LogError(ex,
                "Failed to publish StatementGeneratedEvent to MQTT for workflow {WorkflowId}. Statement generation continues.",
                @event.WorkflowId);
        }
    }
}
