namespace CalvoRia.SharedKernel.Configuration.Erp;

/// <summary>
/// Interface for ERP provider configuration.
/// All ERP providers must implement this interface for configuration-driven provider selection.
/// </summary>
public interface IErpProviderConfiguration
{
    /// <summary>
    /// The unique provider key used to identify this ERP provider.
    /// Should be set via configuration to support multiple vendors.
    /// </summary>
    string ProviderKey { get; }
    
    /// <summary>
    /// Validates that all required configuration is present and correct.
    /// </summary>
    /// <returns>True if configuration is valid, false otherwise.</returns>
    bool IsValidConfiguration();
    
    /// <summary>
    /// Gets the list of missing required configuration fields.
    /// </summary>
    /// <returns>List of missing field names, empty if configuration is valid.</returns>
    IEnumerable<string> GetMissingRequiredFields();
    
    /// <summary>
    /// Returns a summary of the configuration for debugging and admin display.
    /// May redact sensitive values automatically.
    /// </summary>
    /// <returns>Dictionary of configuration key-value pairs.</returns>
    IReadOnlyDictionary<string, object?> GetConfigurationSummary();
}
