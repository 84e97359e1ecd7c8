namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Configuration keys for observability: telemetry enablement and the
/// instance identity metadata attached to exported signals.
/// </summary>
public static class ObservabilityConfigurationKeys
{
    /// <summary>
    /// Keys live under "TelvonexObservability", e.g. "TelvonexObservability:SiteId". Category is not part
    /// of any key path.
    /// </summary>
    public const string SectionName = "TelvonexObservability";
    public const string Category = "Observability";

    public const string Enabled = "Enabled";
    public const string ClientId = "ClientId";
    public const string SiteId = "SiteId";
    /// <summary>
    /// Distinct from FdmsConfigurationKeys.Environment, which lives under "Fdms".
    /// </summary>
    public const string Environment = "Environment";

    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    public static IEnumerable<string> GetAllKeys() => new[]
    {
        Enabled,
        ClientId,
        SiteId,
        Environment
    };

    /// <summary>
    /// Retired Telemetry:* settings keys that are no longer registered.
    /// </summary>
    public static IReadOnlyList<string> RemovedTelemetryKeys { get; } = new[]
    {
        "Telemetry:Enabled",
        "Telemetry:OtlpEndpoint",
        "Telemetry:ServiceName",
        "Telemetry:OtlpHeaders",
        "Telemetry:TracesEnabled",
        "Telemetry:MetricsEnabled",
        "Telemetry:LogsEnabled",
    };
}
