/*
 * Holds the settings for reaching the Sage Pastel Bridge, the configuration key names under which
 * they are stored, and the metadata the host uses to show and edit them. SageConfig carries the
 * values with defaults and reports which required ones are blank. SageConfigurationKeys builds the
 * colon-joined key paths. SageConfigurationProvider describes the same four settings under those
 * paths without needing a SageConfig instance.
 */
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.ErpPlugin.Sage.Configuration;

/// <summary>
/// Static configuration for the Sage Pastel Bridge: how to reach it and the secret
/// both sides agree on.
/// </summary>
public class SageConfig
{
    /// <summary>Bridge loopback URL (http://127.0.0.1:5701).</summary>
    public string BridgeUrl { get; set; } = "http://127.0.0.1:5701";

    /// <summary>
    /// Shared secret echoed in the X-Bridge-Secret header on every bridge call.
    /// Must match the Bridge service's configured Secret.
    /// </summary>
    public string BridgeSharedSecret { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 30. The provider below repeats this default as the string "30", so a change to
    /// one is not reflected in the other.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Defaults to 3. Like TimeoutSeconds, it is neither required nor checked by the validation
    /// methods below.
    /// </summary>
    public int RetryAttempts { get; set; } = 3;

    public bool IsValidConfiguration()
    {
        // Only the URL and the secret decide validity. Blank or whitespace-only values count as
        // missing, so an instance with the default empty secret is invalid until a secret is
        // supplied.
        return !string.IsNullOrWhiteSpace(BridgeUrl)
            && !string.IsNullOrWhiteSpace(BridgeSharedSecret);
    }

    /// <summary>
    /// Applies the same two checks as IsValidConfiguration, lazily and in declaration order. A
    /// default instance yields only "BridgeSharedSecret", and a valid config yields an empty
    /// sequence.
    /// </summary>
    public IEnumerable<string> GetMissingRequiredFields()
    {
        if (string.IsNullOrWhiteSpace(BridgeUrl))
            yield return nameof(BridgeUrl);
        if (string.IsNullOrWhiteSpace(BridgeSharedSecret))
            yield return nameof(BridgeSharedSecret);
    }
}

public static class SageConfigurationKeys
{
    /// <summary>
    /// Colon-separated section path, so each setting resolves under ErpSettings and then Sage in
    /// hierarchical configuration.
    /// </summary>
    public const string SectionName = "ErpSettings:Sage";

    public const string BridgeUrl = "BridgeUrl";
    public const string BridgeSharedSecret = "BridgeSharedSecret";
    public const string TimeoutSeconds = "TimeoutSeconds";
    public const string RetryAttempts = "RetryAttempts";

    /// <summary>
    /// Prefixes the section path to a setting name, e.g. GetFullKey(BridgeUrl) gives
    /// "ErpSettings:Sage:BridgeUrl".
    /// </summary>
    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    /// <summary>
    /// Returns the bare setting names, not full paths, so callers that need lookup keys pass each
    /// one through GetFullKey.
    /// </summary>
    public static IEnumerable<string> GetAllKeys() =>
    [
        BridgeUrl,
        BridgeSharedSecret,
        TimeoutSeconds,
        RetryAttempts
    ];
}

/// <summary>
/// Contributes the Sage section of the operator configuration UI. Declarative
/// metadata only — no bridge dependency, so the host can enumerate definitions
/// without constructing a <c>SageConfig</c>.
/// </summary>
public class SageConfigurationProvider : IConfigurationDefinitionProvider
{
    /// <summary>
    /// Builds a fresh list on each call, with one definition per key from GetAllKeys and in the
    /// same order. The URL and the secret are marked required, matching the validation in
    /// SageConfig.
    /// </summary>
    public IEnumerable<ConfigurationDefinition> GetConfigurationDefinitions()
    {
        return
        [
            new ConfigurationDefinition
            {
                // Full paths are used as keys. The default values below are strings that duplicate
                // the property initializers in SageConfig.
                Key = SageConfigurationKeys.GetFullKey(SageConfigurationKeys.BridgeUrl),
                DisplayName = "Bridge URL",
                Description = "Loopback URL of the Sage Pastel Bridge service.",
                DataType = ConfigurationDataType.Url,
                Category = "ERP",
                IsSecret = false,
                IsRequired = true,
                DefaultValue = "http://127.0.0.1:5701"
            },
            new ConfigurationDefinition
            {
                Key = SageConfigurationKeys.GetFullKey(SageConfigurationKeys.BridgeSharedSecret),
                DisplayName = "Bridge Shared Secret",
                Description = "Secret echoed in the X-Bridge-Secret header on every request to the bridge.",
                DataType = ConfigurationDataType.String,
                Category = "ERP",
                IsSecret = true,
                IsRequired = true
            },
            new ConfigurationDefinition
            {
                Key = SageConfigurationKeys.GetFullKey(SageConfigurationKeys.TimeoutSeconds),
                DisplayName = "Request Timeout (Seconds)",
                Description = "HttpClient timeout for bridge calls.",
                DataType = ConfigurationDataType.Int,
                Category = "ERP",
                IsSecret = false,
                IsRequired = false,
                DefaultValue = "30"
            },
            new ConfigurationDefinition
            {
                Key = SageConfigurationKeys.GetFullKey(SageConfigurationKeys.RetryAttempts),
                DisplayName = "Max Retry Attempts",
                Description = "Polly retry attempts on transient HTTP failures.",
                DataType = ConfigurationDataType.Int,
                Category = "ERP",
                IsSecret = false,
                IsRequired = false,
                DefaultValue = "3"
            }
        ];
    }
}
