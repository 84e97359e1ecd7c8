namespace CalvoRia.SharedKernel.Configuration.Erp;

/// <summary>
/// ERP Configuration key constants following the standard app_settings pattern.
/// Pattern: ErpSettings:{ProviderKey}:{SettingKey}
/// </summary>
public static class ErpConfigurationConstants
{
    // Root category/section
    public const string ErpSettingsSection = "ErpSettings";

    // Metadata keys
    public const string ActiveProviderKey = ErpSettingsSection + ":ActiveProvider";
    
    // Provider-specific configuration sections
    public static string GetProviderSection(string providerKey) 
        => $"{ErpSettingsSection}:{providerKey}";
    
    // Common configuration keys
    public static class CommonKeys
    {
        /// <summary>
        /// Setting names only. Combine them with GetProviderKey, e.g. GetProviderKey("TelvonexErp",
        /// CommonKeys.BaseUrl) gives "ErpSettings:TelvonexErp:BaseUrl".
        /// </summary>
        public const string TimeoutSeconds = "TimeoutSeconds";
        public const string RetryAttempts = "RetryAttempts";
        public const string EnableLogging = "EnableLogging";
        public const string BaseUrl = "BaseUrl";
        public const string ApiUrl = "ApiUrl";
        public const string ApiKey = "ApiKey";
        public const string ConnectionString = "ConnectionString";
    }
    
    /// <summary>
    /// Gets a configuration key for a specific provider setting
    /// </summary>
    /// <param name="providerKey">Provider identifier (e.g., "TelvonexErp", "SAP", "Dynamics")</param>
    /// <param name="settingKey">Setting name (e.g., "ApiKey", "BaseUrl")</param>
    /// <returns>Full configuration key path</returns>
    public static string GetProviderKey(string providerKey, string settingKey)
        => $"{ErpSettingsSection}:{providerKey}:{settingKey}";
}
