using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Provides configuration definitions from any service or provider.
/// Enables ERPs, plugins, and core services to contribute their configuration schema.
/// </summary>
public interface IConfigurationDefinitionProvider
{
    /// <summary>
    /// Returns the configuration definitions offered by this provider.
    /// </summary>
    IEnumerable<ConfigurationDefinition> GetConfigurationDefinitions();
}
