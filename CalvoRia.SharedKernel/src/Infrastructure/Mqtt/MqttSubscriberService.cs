using Telvonex.GalviTia.Core.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>
/// Background service that manages the MQTT subscriber lifecycle.
/// 
/// Responsibilities:
/// - Starts MQTT subscriber and subscribes to configured topics on application startup
/// - Unsubscribes from configured topics on application stop
/// </summary>
public sealed class MqttSubscriberService : ReadinessGatedBackgroundService
{
    private readonly IMqttSubscriber _subscriber;
    private readonly MqttSettings _settings;
    private readonly ILogger<MqttSubscriberService> _logger;

    public MqttSubscriberService(
        IMqttSubscriber subscriber,
        IOptions<MqttSettings> settings,
        ReadinessGate readinessGate,
        ILogger<MqttSubscriberService> logger)
        : base(readinessGate, logger)
    {
        _subscriber = subscriber;
        _settings = settings.Value;
        _logger = logger;
    }

    protected override async Task ExecuteReadyAsync(CancellationToken stoppingToken)
    {
        if (!_settings.Enabled)
        {
            _logger.LogInformation("MQTT is disabled. Subscriber service will not start.");
            return;
        }

        _logger.LogInformation(
            "Starting MQTT subscriber service for broker {BrokerHost}:{BrokerPort}",
            _settings.BrokerHost,
            _settings.BrokerPort);

        try
        {
            // Subscribe to all configured topics
            var topicsToSubscribe = _settings.Topics.Values.ToList();

            if (!topicsToSubscribe.Any())
            {
                _logger.LogWarning("No MQTT subscription topics configured. Service will run but not subscribe to any topics.");
            }
            else
            {
                _logger.LogInformation(
                    "Subscribing to {Count} MQTT topics: {Topics}",
                    topicsToSubscribe.Count,
                    string.Join(", ", topicsToSubscribe));

                await _subscriber.SubscribeAsync(topicsToSubscribe, _settings.DefaultQoS, stoppingToken);

                _logger.LogInformation("MQTT subscriber service started successfully");
            }

            // Keep service alive until cancellation
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("MQTT subscriber service is stopping due to cancellation");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in MQTT subscriber service");
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping MQTT subscriber service");

        try
        {
            var topicsToUnsubscribe = _settings.Topics.Values.ToList();

            if (topicsToUnsubscribe.Any())
            {
                await _subscriber.UnsubscribeAsync(topicsToUnsubscribe, cancellationToken);
            }

            _logger.LogInformation("MQTT subscriber service stopped successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping MQTT subscriber service");
        }

        await base.StopAsync(cancellationToken);
    }
}
