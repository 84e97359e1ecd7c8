namespace CalvoRia.SharedKernel.Infrastructure.Mqtt;

/// <summary>
/// Configuration settings for MQTT publishing.
/// Bound from the "Mqtt" section in appsettings.json.
/// </summary>
public sealed class MqttSettings
{
    /// <summary>
    /// MQTT broker hostname or IP address.
    /// Required when MQTT is enabled.
    /// </summary>
    public string BrokerHost { get; set; } = string.Empty;

    /// <summary>
    /// MQTT broker port (default: 1883).
    /// </summary>
    public int BrokerPort { get; set; } = 1883;

    /// <summary>
    /// MQTT client identifier (default: "telvonex-syncengine").
    /// Should be unique per application instance.
    /// </summary>
    public string ClientId { get; set; } = "telvonex-syncengine";

    /// <summary>
    /// Default QoS level for messages (0, 1, or 2) (default: 1).
    /// </summary>
    public int DefaultQoS { get; set; } = 1;

    /// <summary>
    /// Whether to use TLS/SSL for secure connections (default: false).
    /// </summary>
    public bool UseTls { get; set; } = false;

    /// <summary>
    /// Username for MQTT broker authentication (optional).
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Password for MQTT broker authentication (optional).
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Connection timeout in seconds (default: 10).
    /// </summary>
    public int ConnectionTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Reconnection delay in seconds between reconnection attempts (default: 5).
    /// </summary>
    public int ReconnectDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Whether MQTT publishing is enabled (default: false).
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Default retention flag for publish operations (default: false).
    /// Applied when publishing via the 3-parameter PublishAsync overload.
    /// </summary>
    public bool DefaultRetainMessages { get; set; } = false;

    /// <summary>
    /// Dictionary of high-level topic keys mapped to actual MQTT topic patterns.
    /// Allows user-managed topic taxonomy decoupled from code.
    /// </summary>
    public Dictionary<string, string> Topics { get; set; } = new();

    /// <summary>
    /// Validates MQTT settings and throws if required fields are missing or invalid.
    /// </summary>
    public void Validate()
    {
        // When publishing is disabled, nothing is checked, so an invalid host, port or QoS passes
        // silently.
        if (!Enabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(BrokerHost))
        {
            throw new InvalidOperationException(
                "MQTT is enabled but BrokerHost is not configured. " +
                "Set 'Mqtt:BrokerHost' in configuration.");
        }

        // The port must be between 1 and 65535. For example, 0 and 65536 are rejected and 1883
        // passes.
        if (BrokerPort <= 0 || BrokerPort > 65535)
        {
            throw new InvalidOperationException(
                $"MQTT BrokerPort must be between 1 and 65535, but was {BrokerPort}.");
        }

        // Only the default QoS is checked here. A QoS passed directly to PublishAsync is not
        // checked.
        if (DefaultQoS is < 0 or > 2)
        {
            throw new InvalidOperationException(
                $"MQTT DefaultQoS must be 0, 1, or 2, but was {DefaultQoS}.");
        }
    }

    /// <summary>
    /// Gets the configured topic pattern for a given key.
    /// Falls back to the provided default if not found in Topics dictionary.
    /// </summary>
    /// <param name="key">Topic key (e.g., "commands", "events").</param>
    /// <param name="defaultTopic">Default topic pattern if key not found.</param>
    /// <returns>Configured topic pattern or default.</returns>
    public string? GetTopic(string key, string? defaultTopic = null)
    {
        // This returns null when the key is missing and no default is given. A present key with an
        // empty value returns that empty value, not the default.
        return Topics.TryGetValue(key, out var topic) ? topic : defaultTopic;
    }
}
