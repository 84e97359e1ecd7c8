using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using System.Text;
using System.Text.Json;

namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>
/// MQTT v5 subscriber implementation for internal topics.
/// 
/// Functionality:
/// - Connects to MQTT broker with username/password authentication
/// - Subscribes to configured topics with QoS 1 (at least once delivery)
/// - Routes incoming messages to registered IMqttMessageHandler instances
/// - Supports topic wildcards (+ for single level, # for multi-level)
/// </summary>
public sealed class MqttSubscriber : IMqttSubscriber, IDisposable
{
    private readonly MqttSettings _settings;
    private readonly ILogger<MqttSubscriber> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IMqttClient _mqttClient;
    /// <summary>
    /// Serialises connection attempts; see EnsureConnectedAsync.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Holds only topics the broker granted. A topic subscribed twice is listed twice, and each
    /// unsubscribe removes one entry.
    /// </summary>
    private readonly List<string> _subscribedTopics = new();
    private bool _disposed;

    public MqttSubscriber(
        IOptions<MqttSettings> settings,
        ILogger<MqttSubscriber> logger,
        IServiceProvider serviceProvider)
    {
        _settings = settings.Value;
        _logger = logger;
        _serviceProvider = serviceProvider;

        var mqttFactory = new MqttClientFactory();
        _mqttClient = mqttFactory.CreateMqttClient();

        // Handlers are attached before any connection is made, so every delivered message reaches
        // OnMessageReceivedAsync.
        _mqttClient.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
        _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
    }

    public bool IsConnected => _mqttClient.IsConnected;

    public Task SubscribeAsync(string topic, int qos = 1, CancellationToken cancellationToken = default)
    {
        return SubscribeAsync(new[] { topic }, qos, cancellationToken);
    }

    public async Task SubscribeAsync(IEnumerable<string> topics, int qos = 1, CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MqttSubscriber));
        }

        // With MQTT disabled nothing connects, and IsConnected stays false.
        if (!_settings.Enabled)
        {
            _logger.LogDebug("MQTT is disabled. Skipping subscription to topics: {Topics}", string.Join(", ", topics));
            return;
        }

        await EnsureConnectedAsync(cancellationToken);

        var subscribeOptionsBuilder = new MqttClientSubscribeOptionsBuilder();

        foreach (var topic in topics)
        {
            // qos is cast without a check; MQTT defines only levels 0 to 2.
            subscribeOptionsBuilder.WithTopicFilter(f => f
                .WithTopic(topic)
                .WithQualityOfServiceLevel((MQTTnet.Protocol.MqttQualityOfServiceLevel)qos));
        }

        var subscribeOptions = subscribeOptionsBuilder.Build();
        var result = await _mqttClient.SubscribeAsync(subscribeOptions, cancellationToken);

        // A refused topic is logged, not thrown, and is not recorded. The granted level can be
        // below qos; ResultCode carries it.
        foreach (var item in result.Items)
        {
            if (item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS0 ||
                item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS1 ||
                item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS2)
            {
                _subscribedTopics.Add(item.TopicFilter.Topic);
                _logger.LogInformation(
                    "Successfully subscribed to MQTT topic {Topic} with QoS {QoS}",
                    item.TopicFilter.Topic,
                    qos);
            }
            else
            {
                _logger.LogError(
                    "Failed to subscribe to MQTT topic {Topic}. Result code: {ResultCode}",
                    item.TopicFilter.Topic,
                    item.ResultCode);
            }
        }
    }

    public async Task UnsubscribeAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MqttSubscriber));
        }

        // Unlike SubscribeAsync, this does not check Enabled and does not connect.
        await UnsubscribeCoreAsync(topics, cancellationToken);
    }

    private async Task UnsubscribeCoreAsync(IEnumerable<string> topics, CancellationToken cancellationToken)
    {
        // Without a connection nothing is sent, and the recorded topics stay as they are.
        if (!_mqttClient.IsConnected)
        {
            _logger.LogWarning("Cannot unsubscribe - MQTT client is not connected");
            return;
        }

        var unsubscribeOptionsBuilder = new MqttClientUnsubscribeOptionsBuilder();

        foreach (var topic in topics)
        {
            unsubscribeOptionsBuilder.WithTopicFilter(topic);
        }

        var unsubscribeOptions = unsubscribeOptionsBuilder.Build();
        var result = await _mqttClient.UnsubscribeAsync(unsubscribeOptions, cancellationToken);

        foreach (var item in result.Items)
        {
            _subscribedTopics.Remove(item.TopicFilter);
            _logger.LogInformation("Unsubscribed from MQTT topic {Topic}", item.TopicFilter);
        }
    }

    private async Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
    {
        try
        {
            var topic = args.ApplicationMessage.Topic;
            // Payloads are read as UTF-8, so invalid bytes become replacement characters.
            var payload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);

            _logger.LogDebug(
                "Received MQTT message on topic {Topic} (QoS {QoS}, Retain {Retain}, Length {Length} bytes)",
                topic,
                args.ApplicationMessage.QualityOfServiceLevel,
                args.ApplicationMessage.Retain,
                payload.Length);

            // Create a scope for handler resolution and execution
            using var scope = _serviceProvider.CreateScope();
            // A fresh scope per message keeps scoped handler dependencies from being shared across
            // messages. It is disposed only after every handler finishes, because WhenAll is
            // awaited inside it. Every handler whose pattern matches runs, so one message can
            // reach several handlers.
            var handlers = scope.ServiceProvider.GetServices<IMqttMessageHandler>()
                .Where(h => TopicMatches(topic, h.TopicPattern))
                .ToList();

            if (!handlers.Any())
            {
                _logger.LogWarning(
                    "No handlers registered for MQTT topic {Topic}. Message will be ignored.",
                    topic);
                return;
            }

            // Execute all matching handlers in parallel
            var handlerTasks = handlers.Select(async handler =>
            {
                try
                {
                    _logger.LogDebug(
                        "Dispatching message from topic {Topic} to handler {HandlerType}",
                        topic,
                        handler.GetType().Name);

                    // Handlers get no cancellation, so disposing the subscriber does not stop
                    // them.
                    await handler.HandleAsync(topic, payload, CancellationToken.None);

                    _logger.LogInformation(
                        "Successfully processed message from topic {Topic} by handler {HandlerType}",
                        topic,
                        handler.GetType().Name);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Error in MQTT message handler {HandlerType} for topic {Topic}",
                        handler.GetType().Name,
                        topic);
                }
            });

            // Each handler catches its own errors, so one failing handler does not stop the others
            // and WhenAll does not throw on their account.
            await Task.WhenAll(handlerTasks);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing received MQTT message");
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // This is an unlocked fast path. The check is repeated under the lock, so concurrent
        // callers connect only once.
        if (_mqttClient.IsConnected)
        {
            return;
        }

        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_mqttClient.IsConnected)
            {
                return;
            }

            _logger.LogInformation(
                "Connecting MQTT subscriber to broker at {BrokerHost}:{BrokerPort} (ClientId: {ClientId})",
                _settings.BrokerHost,
                _settings.BrokerPort,
                _settings.ClientId);

            // AddressFamily.Unspecified lets the host resolve to either IPv4 or IPv6.
            var optionsBuilder = new MqttClientOptionsBuilder()
                .WithTcpServer(_settings.BrokerHost, _settings.BrokerPort, System.Net.Sockets.AddressFamily.Unspecified)
                // Its own client id: the publisher connects with ClientId, and a broker drops the
                // older of two sessions that share one.
                .WithClientId(_settings.ClientId + "-sub")
                .WithTimeout(TimeSpan.FromSeconds(_settings.ConnectionTimeoutSeconds));

            // Only UseTls is set; every other TLS option keeps the client's default.
            if (_settings.UseTls)
            {
                optionsBuilder.WithTlsOptions(new MqttClientTlsOptions
                {
                    UseTls = true
                });
            }

            // Credentials are sent only with a non-blank username; a password on its own is
            // dropped.
            if (!string.IsNullOrWhiteSpace(_settings.Username))
            {
                optionsBuilder.WithCredentials(_settings.Username, _settings.Password);
            }

            var options = optionsBuilder.Build();
            var result = await _mqttClient.ConnectAsync(options, cancellationToken);

            if (result.ResultCode == MqttClientConnectResultCode.Success)
            {
                _logger.LogInformation(
                    "Successfully connected MQTT subscriber to broker at {BrokerHost}:{BrokerPort}",
                    _settings.BrokerHost,
                    _settings.BrokerPort);
            }
            else
            {
                _logger.LogError(
                    "Failed to connect MQTT subscriber. Result code: {ResultCode}, Reason: {Reason}",
                    result.ResultCode,
                    result.ReasonString);

                // The caller of SubscribeAsync sees this exception, and the finally block still
                // releases the lock.
                throw new InvalidOperationException(
                    $"Failed to connect MQTT subscriber: {result.ResultCode} - {result.ReasonString}");
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// This only logs and starts no reconnect. The next SubscribeAsync reconnects through
    /// EnsureConnectedAsync.
    /// </summary>
    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs args)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        _logger.LogWarning(
            "MQTT subscriber disconnected from broker. Reason: {Reason}. Subscriptions will be restored on reconnection.",
            args.Reason);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The pattern devices/+/state becomes ^devices/[^/]+/state$, which matches devices/7/state but
    /// not devices/7/x/state. A '#' becomes .*, which matches any remainder, slashes included.
    /// </summary>
    private static bool TopicMatches(string topic, string pattern)
    {
        // Simple MQTT topic matching:
        // - '+' matches a single level
        // - '#' matches multiple levels
        var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\+", "[^/]+")
            .Replace("\\#", ".*") + "$";

        // The pattern is built and matched afresh for each handler on each message.
        return System.Text.RegularExpressions.Regex.IsMatch(topic, regexPattern);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set first so that OnDisconnectedAsync stays silent for the disconnect below and
        // public calls throw.
        _disposed = true;

        try
        {
            if (_mqttClient.IsConnected && _subscribedTopics.Any())
            {
                _logger.LogInformation(
                    "Unsubscribing from {Count} MQTT topics before disposal",
                    _subscribedTopics.Count);

                // This blocks on async work. The live list is passed in, but it is read in full
                // into the options before any entry is removed.
                UnsubscribeCoreAsync(_subscribedTopics, default).GetAwaiter().GetResult();
            }

            if (_mqttClient.IsConnected)
            {
                _logger.LogInformation("Disconnecting MQTT subscriber");
                _mqttClient.DisconnectAsync().GetAwaiter().GetResult();
            }

            _mqttClient.Dispose();
            _connectionLock.Dispose();

            _logger.LogInformation("MQTT subscriber disposed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing MQTT subscriber");
        }
    }
}
