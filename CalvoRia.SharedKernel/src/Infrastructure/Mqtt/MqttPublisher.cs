/*
 * Publishes UTF-8 string payloads to an MQTT broker through a single MQTTnet client that the
 * constructor creates and that is reused for the object's lifetime. Each publish first checks for
 * disposal and the Enabled flag, then connects lazily. EnsureConnectedAsync checks IsConnected
 * without a lock, then takes a one-slot semaphore and checks again, so concurrent publishers
 * trigger one connect attempt rather than several. The disconnect handler only logs; the next
 * publish reconnects. Dispose sets the disposed flag before disconnecting, so both the handler and
 * any later publish see it.
 */
using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using MQTTnet.Protocol;
using System.Net.Sockets;
using System.Text;

namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>
/// MQTT publisher implementation using MQTTnet v4 library.
/// Provides resilient MQTT connection and message publishing with automatic reconnection.
/// </summary>
public sealed class MqttPublisher : IMqttPublisher, IDisposable
{
    private readonly IMqttClient _mqttClient;
    private readonly MqttSettings _settings;
    private readonly ISecretProtectionService _secretProtection;
    private readonly ILogger<MqttPublisher> _logger;
    /// <summary>
    /// Only EnsureConnectedAsync takes this one-slot semaphore, so at most one ConnectAsync runs at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Only Dispose sets this, and it never clears it; PublishAsync and OnDisconnectedAsync read
    /// it.
    /// </summary>
    private bool _disposed;

    public MqttPublisher(
        IOptions<MqttSettings> settings,
        ISecretProtectionService secretProtection,
        ILogger<MqttPublisher> logger)
    {
        // Value is read once here, and every later connect and publish uses this captured settings
        // object.
        _settings = settings.Value;
        _secretProtection = secretProtection;
        _logger = logger;

        var mqttFactory = new MqttClientFactory();
        // The client starts unconnected; nothing contacts the broker until the first enabled
        // publish.
        _mqttClient = mqttFactory.CreateMqttClient();

        // Subscribe to disconnection events for reconnection logic
        _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
    }

    public bool IsConnected => _mqttClient.IsConnected;

    public Task PublishAsync(
        string topic,
        string payload,
        CancellationToken cancellationToken = default)
    {
        // Delegate to overload with QoS and Retain from configuration defaults
        return PublishAsync(topic, payload, _settings.DefaultQoS, _settings.DefaultRetainMessages, cancellationToken);
    }

    public async Task PublishAsync(
        string topic,
        string payload,
        int qos,
        bool retain,
        CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MqttPublisher));
        }

        // When disabled, the method returns before connecting, so no client connection is ever
        // opened.
        if (!_settings.Enabled)
        {
            _logger.LogDebug("MQTT publishing is disabled. Skipping publish to topic {Topic}", topic);
            return;
        }

        // A connect failure, whether thrown here or by ConnectAsync, propagates to the caller and
        // nothing is published.
        await EnsureConnectedAsync(cancellationToken);

        // The qos integer is cast straight to the MQTTnet enum, so 0, 1 and 2 map to at-most-once,
        // at-least-once and exactly-once delivery.
        var applicationMessage = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(Encoding.UTF8.GetBytes(payload))
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
            .WithRetainFlag(retain)
            .Build();

        var result = await _mqttClient.PublishAsync(applicationMessage, cancellationToken);

        if (result.ReasonCode == MqttClientPublishReasonCode.Success)
        {
            _logger.LogInformation(
                "Published message to MQTT topic {Topic} (QoS {QoS}, Retain {Retain})",
                topic, qos, retain);
        }
        else
        {
            // A non-success reason code is only logged, and the returned task still completes
            // normally.
            _logger.LogWarning(
                "MQTT publish completed with reason code {ReasonCode} for topic {Topic}",
                result.ReasonCode, topic);
        }
    }

    /// <summary>
    /// Ensures the MQTT client is connected to the broker, reconnecting if necessary.
    /// Thread-safe using semaphore to prevent concurrent connection attempts.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // This fast path skips the semaphore entirely when the client is already connected.
        if (_mqttClient.IsConnected)
        {
            return;
        }

        // WaitAsync is outside the try, so a cancelled wait throws before the lock is held and the
        // finally never releases a slot it did not take.
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            if (_mqttClient.IsConnected)
            {
                return;
            }

            _logger.LogInformation(
                "Connecting to MQTT broker at {BrokerHost}:{BrokerPort} (ClientId: {ClientId})",
                _settings.BrokerHost, _settings.BrokerPort, _settings.ClientId);

            // The connect options are rebuilt from settings on every connect attempt.
            var optionsBuilder = new MqttClientOptionsBuilder()
                .WithTcpServer(_settings.BrokerHost, _settings.BrokerPort)
                .WithClientId(_settings.ClientId)
                .WithTimeout(TimeSpan.FromSeconds(_settings.ConnectionTimeoutSeconds));

            // Configure TLS if enabled
            if (_settings.UseTls)
            {
                optionsBuilder.WithTlsOptions(new MqttClientTlsOptions
                {
                    UseTls = true
                });
            }

            // Configure authentication if credentials provided
            if (!string.IsNullOrWhiteSpace(_settings.Username))
            {
                // Credentials are sent only when Username is non-blank, and Password may be null.
                optionsBuilder.WithCredentials(_settings.Username, _settings.Password);
            }

            var options = optionsBuilder.Build();

            var result = await _mqttClient.ConnectAsync(options, cancellationToken);

            if (result.ResultCode == MqttClientConnectResultCode.Success)
            {
                _logger.LogInformation(
                    "Successfully connected to MQTT broker at {BrokerHost}:{BrokerPort}",
                    _settings.BrokerHost, _settings.BrokerPort);
            }
            else
            {
                _logger.LogError(
                    "Failed to connect to MQTT broker. Result code: {ResultCode}, Reason: {Reason}",
                    result.ResultCode, result.ReasonString);

                // Throwing here aborts the current PublishAsync; the finally block still releases
                // the semaphore.
                throw new InvalidOperationException(
                    $"Failed to connect to MQTT broker: {result.ResultCode} - {result.ReasonString}");
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Logs MQTT client disconnection events; reconnection happens on the next publish.
    /// </summary>
    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs args)
    {
        // Dispose's own DisconnectAsync can raise this event, and returning early keeps it from
        // being logged as an unexpected drop.
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // No reconnect is attempted here; EnsureConnectedAsync reconnects on the next publish.
        _logger.LogWarning(
            "Disconnected from MQTT broker. Reason: {Reason}. Will attempt reconnection on next publish.",
            args.Reason);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposes the MQTT publisher and disconnects from the broker if connected.
    /// </summary>
    public void Dispose()
    {
        // A repeated Dispose call returns immediately.
        if (_disposed)
        {
            return;
        }

        // The flag is set before disconnecting, so the disconnect event raised below is ignored by
        // the handler.
        _disposed = true;

        try
        {
            if (_mqttClient.IsConnected)
            {
                _logger.LogInformation("Disconnecting from MQTT broker");
                // This blocks synchronously on the async disconnect because Dispose is not async.
                _mqttClient.DisconnectAsync().GetAwaiter().GetResult();
            }

            _mqttClient.Dispose();
            _connectionLock.Dispose();

            _logger.LogInformation("MQTT publisher disposed");
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so Dispose never throws to its caller.
            _logger.LogError(ex, "Error disposing MQTT publisher");
        }
    }
}
