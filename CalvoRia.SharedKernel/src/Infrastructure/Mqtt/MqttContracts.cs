namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>Publishes text payloads to the configured MQTT broker.</summary>
public interface IMqttPublisher
{
    bool IsConnected { get; }

    /// <summary>Publishes with the configured default QoS and retain flag.</summary>
    Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default);

    Task PublishAsync(string topic, string payload, int qos, bool retain, CancellationToken cancellationToken = default);
}

/// <summary>Subscribes to broker topics; received messages go to the matching <see cref="IMqttMessageHandler"/>s.</summary>
public interface IMqttSubscriber
{
    bool IsConnected { get; }

    Task SubscribeAsync(string topic, int qos = 1, CancellationToken cancellationToken = default);

    Task SubscribeAsync(IEnumerable<string> topics, int qos = 1, CancellationToken cancellationToken = default);

    Task UnsubscribeAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default);
}

/// <summary>Handles messages whose topic matches <see cref="TopicPattern"/> (MQTT wildcards <c>+</c> and <c>#</c>).</summary>
public interface IMqttMessageHandler
{
    string TopicPattern { get; }

    Task HandleAsync(string topic, string payload, CancellationToken cancellationToken);
}
