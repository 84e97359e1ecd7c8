namespace CalvoRia.ErpPlugin.Dalrofen;

/// <summary>
/// Configuration keys for Dalrofen provider settings.
/// Used to read configuration from appsettings.json and Tenant.SettingsJson.
/// </summary>
public static class DalrofenConfigurationKeys
{
    /// <summary>
    /// Section name in appsettings.json for Dalrofen configuration.
    /// </summary>
    public const string SectionName = "ErpSettings:Dalrofen";

    /// <summary>
    /// App-server gRPC endpoint (e.g. "https://host:port"). The Dalrofen API is
    /// gRPC-only; <see cref="DalrofenErpModule"/> builds typed clients from this URL.
    /// </summary>
    public const string GrpcServiceUrl = "GrpcServiceUrl";

    /// <summary>UK VAT mode for receipting.</summary>
    public const string VatMode = "VatMode";

    /// <summary>
    /// Diagnostic opt-out for gRPC TLS certificate validation. Honoured only when the
    /// configured service URL is explicitly <c>https</c>; never enabled by default.
    /// </summary>
    public const string BypassSslValidation = "BypassSslValidation";

    /// <summary>Shared secret presented as the <c>x-api-key</c> gRPC metadata header.</summary>
    public const string ApiKey = "ApiKey";

    /// <summary>
    /// Timeout, in seconds, for Dalrofen gRPC (HTTP/2) calls.
    /// </summary>
    public const string TimeoutSeconds = "TimeoutSeconds";

    /// <summary>
    /// Number of retry attempts for outage and timeout failures.
    /// </summary>
    public const string RetryAttempts = "RetryAttempts";

    /// <summary>
    /// Gets the full configuration key path for a specific setting.
    /// </summary>
    /// <param name="settingKey">The setting key (e.g., "GrpcServiceUrl", "ApiKey").</param>
    /// <returns>The full configuration path (e.g., "ErpSettings:Dalrofen:GrpcServiceUrl").</returns>
    public static string GetFullKey(string settingKey)
    {
        // The colon is the hierarchy separator for .NET configuration keys. For example,
        // GetFullKey(ApiKey) gives "ErpSettings:Dalrofen:ApiKey". The setting key is not validated
        // against the constants above.
        return $"{SectionName}:{settingKey}";
    }

    /// <summary>
    /// Gets all Dalrofen configuration keys.
    /// </summary>
    /// <returns>Collection of all valid Dalrofen setting keys.</returns>
    public static IEnumerable<string> GetAllKeys()
    {
        // A new array is built on each call. A constant added above is not listed here unless it
        // is added to this list too.
        return [GrpcServiceUrl, ApiKey, BypassSslValidation, TimeoutSeconds, RetryAttempts, VatMode];
    }
}
