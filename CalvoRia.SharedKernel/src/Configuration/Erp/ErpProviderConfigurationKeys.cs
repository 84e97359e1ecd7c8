using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Configuration.Erp;

/// <summary>
/// Base class for ERP provider configuration key constants.
/// Provides a consistent pattern for all ERP providers.
/// </summary>
/// <example>
/// <code>
/// // In provider assembly:
/// public class MyErpProviderConfiguration : ErpProviderConfigurationKeys
/// {
///     public const string ProviderKey = "MyErpProvider";
///     public const string SectionName = "ERP:MyErpProvider";
///     
///     public const string ApiUrl = $"{SectionName}:ApiUrl";
///     public const string ApiKey = $"{SectionName}:ApiKey";
///     public const string TimeoutSeconds = $"{SectionName}:TimeoutSeconds";
///     
///     public static IEnumerable&lt;ConfigurationDefinition&gt; GetDefinitions() =>
///     [
///         new()
///         {
///             Key = ApiUrl,
///             Description = "MyERP API base URL",
///             DataType = ConfigurationDataType.Url,
///             Category = "ERP",
///             IsSecret = false,
///             IsRequired = true,
///             DefaultValue = ""
///         },
///         new()
///         {
///             Key = ApiKey,
///             Description = "MyERP API key for authentication",
///             DataType = ConfigurationDataType.String,
///             Category = "ERP",
///             IsSecret = true,
///             IsRequired = false
///         },
///         new()
///         {
///             Key = TimeoutSeconds,
///             Description = "MyERP API request timeout in seconds",
///             DataType = ConfigurationDataType.Int,
///             Category = "ERP",
///             IsSecret = false,
///             IsRequired = false,
///             DefaultValue = "30"
///         }
///     ];
/// }
/// 
/// // In provider service:
/// public class MyErpProviderService
/// {
///     private readonly string _apiUrl;
///     private readonly string _apiKey;
///     
///     public MyErpProviderService(IConfiguration configuration)
///     {
///         _apiUrl = configuration.GetValue&lt;string&gt;(MyErpProviderConfiguration.ApiUrl)!;
///         _apiKey = configuration.GetValue&lt;string&gt;(MyErpProviderConfiguration.ApiKey);
///     }
/// }
/// </code>
/// </example>
public abstract class ErpProviderConfigurationKeys
{
    /// <summary>
    /// Gets the section name for this provider's configuration.
    /// This is typically "ERP:{ProviderKey}" or a custom section.
    /// </summary>
    public abstract string SectionName { get; }
    
    /// <summary>
    /// Gets all configuration keys for this provider.
    /// Override to return all key values for validation/discovery.
    /// </summary>
    public abstract IEnumerable<string> GetAllKeys();
    
    /// <summary>
    /// Gets a configuration key with the section prefix.
    /// </summary>
    /// <param name="settingKey">The setting key (e.g., "ApiUrl", "ApiKey")</param>
    /// <returns>The full configuration key (e.g., "ERP:MyErpProvider:ApiUrl")</returns>
    public string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";
    
    /// <summary>
    /// Gets all full configuration keys including the section prefix.
    /// </summary>
    public IEnumerable<string> GetAllFullKeys() => 
        GetAllKeys().Select(GetFullKey);
}
