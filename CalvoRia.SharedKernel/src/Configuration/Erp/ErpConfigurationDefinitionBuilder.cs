namespace CalvoRia.SharedKernel.Configuration.Erp;

/// <summary>
/// Shared helpers for building ERP configuration definitions.
/// </summary>
public static class ErpConfigurationDefinitionBuilder
{
    /// <summary>
    /// Creates a configuration definition with standard settings for an ERP provider.
    /// </summary>
    /// <param name="providerKey">The ERP provider key (e.g., "SageProvider", "TyroETS").</param>
    /// <param name="settingKey">The setting name (e.g., "DatabaseNames", "ApiUrl").</param>
    /// <param name="description">Human-readable description of the setting.</param>
    /// <param name="dataType">The data type of the setting.</param>
    /// <param name="isSecret">Whether this is a secret that should be masked.</param>
    /// <param name="isRequired">Whether this setting is required.</param>
    /// <param name="defaultValue">Default value if not set.</param>
    /// <param name="allowedValues">For enum types, the allowed values.</param>
    /// <returns>A configuration definition.</returns>
    public static ConfigurationDefinition Create(
        string providerKey,
        string settingKey,
        string description,
        ConfigurationDataType dataType = ConfigurationDataType.String,
        bool isSecret = false,
        bool isRequired = false,
        string? defaultValue = null,
        string? allowedValues = null)
    {
        // Every definition built here gets the fixed "ERP" category, whatever the provider. The
        // key comes from the provider and setting names, so the same pair always yields the same
        // key.
        return new ConfigurationDefinition
        {
            Key = ErpConfigurationConstants.GetProviderKey(providerKey, settingKey),
            Description = description,
            DataType = dataType,
            Category = "ERP",
            IsSecret = isSecret,
            IsRequired = isRequired,
            DefaultValue = defaultValue,
            AllowedValues = allowedValues
        };
    }

    /// <summary>
    /// Creates common timeout and retry settings for any ERP provider.
    /// </summary>
    public static IEnumerable<ConfigurationDefinition> CreateCommonDefinitions(
        string providerKey,
        string providerDisplayName,
        int defaultTimeoutSeconds = 30,
        int defaultRetryAttempts = 3)
    {
        // This is an iterator, so nothing is built until it is enumerated, and each enumeration
        // creates new definitions. Numeric defaults are stored as text, e.g. 30 becomes "30". Zero
        // or negative values are kept as given.
        yield return Create(
            providerKey,
            "TimeoutSeconds",
            $"{providerDisplayName} API request timeout in seconds",
            ConfigurationDataType.Int,
            defaultValue: defaultTimeoutSeconds.ToString());

        yield return Create(
            providerKey,
            "RetryAttempts",
            $"{providerDisplayName} API maximum retry attempts",
            ConfigurationDataType.Int,
            defaultValue: defaultRetryAttempts.ToString());

        // Logging is off unless configured. The default is the lower-case text "false".
        yield return Create(
            providerKey,
            "EnableLogging",
            $"Enable {providerDisplayName} request/response logging",
            ConfigurationDataType.Bool,
            defaultValue: "false");
    }

    /// <summary>
    /// Creates API-based ERP provider settings (URL and API key pattern).
    /// </summary>
    public static IEnumerable<ConfigurationDefinition> CreateApiBasedDefinitions(
        string providerKey,
        string providerDisplayName,
        string defaultApiUrl = "",
        bool requiresApiKey = true)
    {
        // The URL default is an empty string unless one is passed. The setting is not marked
        // required, so an empty URL still yields a definition.
        yield return Create(
            providerKey,
            "ApiUrl",
            $"{providerDisplayName} API base URL",
            ConfigurationDataType.Url,
            defaultValue: defaultApiUrl);

        // When no key is needed, only the ApiUrl definition is produced.
        if (requiresApiKey)
        {
            // Masked as a secret, with no default and not required.
            yield return Create(
                providerKey,
                "ApiKey",
                $"{providerDisplayName} API key for authentication",
                ConfigurationDataType.String,
                isSecret: true);
        }
    }

    /// <summary>
    /// Creates database-based ERP provider settings (connection string pattern).
    /// </summary>
    public static IEnumerable<ConfigurationDefinition> CreateDatabaseBasedDefinitions(
        string providerKey,
        string providerDisplayName,
        IEnumerable<string> databaseNames)
    {
        // Yields one connection setting per database name, e.g. "Main" gives "MainConnection". An
        // empty list yields nothing, and a repeated name yields a repeated key.
        foreach (var db in databaseNames)
        {
            yield return Create(
                providerKey,
                $"{db}Connection",
                $"{providerDisplayName} {db} database connection string",
                ConfigurationDataType.String,
                isSecret: true);
        }
    }
}
