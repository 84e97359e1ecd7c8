/*
 * Defines the JSON payload of a statement-generated event, with wire names fixed by
 * JsonPropertyName so renaming a property does not change the format.
 */
using System;
using System.Text.Json.Serialization;

namespace CalvoRia.Modules.Statements.Infrastructure.Mqtt.Messages;

public sealed class StatementGeneratedMessage
{
    [JsonPropertyName("workflowId")]
    public Guid WorkflowId { get; set; }

    [JsonPropertyName("periodYear")]
    public int PeriodYear { get; set; }

    [JsonPropertyName("periodMonth")]
    public int PeriodMonth { get; set; }

    [JsonPropertyName("accountsCount")]
    public int AccountsCount { get; set; }

    [JsonPropertyName("totalAmount")]
    public decimal TotalAmount { get; set; }

    [JsonPropertyName("generatedAt")]
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Defaults apply when the JSON omits tenantId or eventType, or when an instance is built in
    /// code without setting them.
    /// </summary>
    [JsonPropertyName("tenantId")]
    public string TenantId { get; set; } = "default-tenant";

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = "StatementGenerated";
}
