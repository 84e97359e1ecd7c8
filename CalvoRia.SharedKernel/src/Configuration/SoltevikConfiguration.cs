/*
 * Holds the key names under the "Soltevik" section and the SoltevikSettings options model.
 * GetFullKey builds keys such as "Soltevik:ClientId". GetAllKeys lists all seven names, and
 * GetSensitiveKeys returns only ClientSecret.
 */
namespace CalvoRia.SharedKernel.Configuration;

public static class SoltevikConfigurationKeys
{
    public const string SectionName = "Soltevik";

    public const string ApiUrl = "ApiUrl";
    public const string ClientId = "ClientId";
    public const string ClientSecret = "ClientSecret";
    public const string Scope = "Scope";
    public const string ServiceProviderShortCode = "ServiceProviderShortCode";
    public const string BypassSslValidation = "BypassSslValidation";
    /// <summary>
    /// Listed by GetAllKeys, but SoltevikSettings has no property of this name.
    /// </summary>
    public const string MaxSyncPages = "MaxSyncPages";

    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    public static IEnumerable<string> GetAllKeys() => new[]
    {
        ApiUrl,
        ClientId,
        ClientSecret,
        Scope,
        ServiceProviderShortCode,
        BypassSslValidation,
        MaxSyncPages
    };

    public static IEnumerable<string> GetSensitiveKeys() => new[]
    {
        ClientSecret
    };
}

public class SoltevikSettings
{
    /// <summary>
    /// Empty by default, so the client connection details all come from configuration.
    /// </summary>
    public string ApiUrl { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// Space-separated scopes, as the OAuth 2.0 scope parameter expects. Every entry in
    /// SyncCapabilities.RequiredScope is "soltevik:bills", which this default includes.
    /// </summary>
    public string Scope { get; set; } = "soltevik:bills soltevik:payments";
    public string ServiceProviderShortCode { get; set; } = string.Empty;
    /// <summary>
    /// Certificate validation stays on unless this is set to true.
    /// </summary>
    public bool BypassSslValidation { get; set; } = false;
}
