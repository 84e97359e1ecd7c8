/*
 * Turns every short key returned by DalrofenConfigurationKeys.GetAllKeys into a
 * ConfigurationDefinition that the host reads through IConfigurationDefinitionProvider. Each short
 * key is matched in a switch that sets its display name, data type, default and restart flags, and
 * the definition is stored under the full key. A key without its own switch arm still gets a plain
 * string definition, so the host can show and store every declared key.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.ErpPlugin.Dalrofen.Configuration;

/// <summary>
/// Declares one definition per key from DalrofenConfigurationKeys, so the ERP settings can be listed,
/// validated and edited without hard-coding them in the host.
/// </summary>
public class DalrofenConfigurationProvider : IConfigurationDefinitionProvider
{
    /// <summary>
    /// Builds a new list on each call, in the order GetAllKeys yields the keys. There is no
    /// de-duplication, so a key yielded twice produces two definitions with the same full key.
    /// </summary>
    public IEnumerable<ConfigurationDefinition> GetConfigurationDefinitions()
    {
        // Filled completely before it is returned, so callers get a finished collection instead of
        // a lazy sequence that would run the switch again each time it is enumerated.
        var definitions = new List<ConfigurationDefinition>();

        foreach (string key in DalrofenConfigurationKeys.GetAllKeys())
        {
            // The switch matches the short key, while each definition carries the full key, so
            // both forms must stay in step with DalrofenConfigurationKeys.
            string fullKey = DalrofenConfigurationKeys.GetFullKey(key);

            // Defaults are strings that the data type must be able to parse: "30" and "3" for the
            // Int settings and "false" for the Bool. VatMode lists its allowed values as one
            // comma-separated string whose names match VatCalculationMode. Only the URL and SSL
            // settings set RequiresRestart, because the gRPC channel and handler are built at
            // startup. The timeout and retry settings leave it unset. ApiKey is marked IsSecret
            // and is optional.
            ConfigurationDefinition definition = key switch
            {
                "GrpcServiceUrl" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "gRPC Service URL",
                    Description = "HTTPS gRPC endpoint of the Dalrofen bridge (e.g., https://localhost:7001). Not the http:// port (7000): that is the admin UI and health only and cannot carry gRPC.",
                    DataType = ConfigurationDataType.Url,
                    Category = "ERP",
                    IsRequired = true,
                    DefaultValue = "https://localhost:7001",
                    RequiresRestart = true,
                    RestartReason = "gRPC client channel is configured at startup"
                },

                "ApiKey" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "Dalrofen API Key",
                    Description = "The key the Dalrofen bridge knows this Sync Engine by. " +
                                  "The bridge maps it to the Dalrofen machine and operator " +
                                  "these receipts are created under (Dalrofen:Receipting:Callers on the bridge). " +
                                  "Required once the bridge has callers configured.",
                    DataType = ConfigurationDataType.String, IsSecret = true,
                    Category = "ERP",
                    IsRequired = false
                },

                "BypassSslValidation" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "Bypass SSL Validation",
                    Description = "⚠️ Bypass SSL certificate validation for gRPC connections. Enable for self-signed certificates in development/test environments.",
                    DataType = ConfigurationDataType.Bool,
                    Category = "ERP",
                    IsRequired = false,
                    DefaultValue = "false",
                    RequiresRestart = true,
                    RestartReason = "gRPC client handler is configured at startup"
                },

                "TimeoutSeconds" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "Request Timeout (Seconds)",
                    Description = "Timeout in seconds for gRPC calls to the Dalrofen service",
                    DataType = ConfigurationDataType.Int,
                    Category = "ERP",
                    IsRequired = false,
                    DefaultValue = "30"
                },

                "RetryAttempts" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "Max Retry Attempts",
                    Description = "Maximum number of retry attempts for Dalrofen operations",
                    DataType = ConfigurationDataType.Int,
                    Category = "ERP",
                    IsRequired = false,
                    DefaultValue = "3"
                },

                "VatMode" => new ConfigurationDefinition
                {
                    Key = fullKey,
                    DisplayName = "VAT Calculation Mode",
                    Description = "VAT calculation mode (Inclusive or Exclusive). Inclusive = total includes VAT, Exclusive = VAT added on top",
                    DataType = ConfigurationDataType.Enum,
                    Category = "ERP",
                    AllowedValues = "Inclusive,Exclusive",
                    IsRequired = false,
                    DefaultValue = "Inclusive"
                },

                _ => new ConfigurationDefinition
                {
                    Key = fullKey,
                    Description = $"Dalrofen configuration: {key}",
                    DataType = ConfigurationDataType.String,
                    Category = "ERP",
                    IsRequired = false
                }
            };

            // Every key adds exactly one entry. A key that falls to the default arm has no
            // DisplayName, and its description embeds the short key: for example, "Foo" becomes
            // "Dalrofen configuration: Foo".
            definitions.Add(definition);
        }

        // An empty key set returns an empty list, never null.
        return definitions;
    }
}
