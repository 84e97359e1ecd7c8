namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Defines a pluggable module that can register its own services.
/// </summary>
public interface IModule
{
    /// <summary>
    /// Unique identifier for this module (e.g., "CalvoRia.Modules.Calculation")
    /// </summary>
    string ModuleName { get; }

    /// <summary>
    /// Module version for tracking
    /// </summary>
    string ModuleVersion { get; }

    /// <summary>
    /// Whether this module is enabled by default without explicit configuration
    /// </summary>
    bool IsEnabledByDefault { get; }

    /// <summary>
    /// Optional dependencies on other modules that must be loaded first
    /// </summary>
    IReadOnlyList<string> Dependencies => Array.Empty<string>();

    /// <summary>
    /// Configuration section to check for enabling this module
    /// </summary>
    string ConfigurationSection => $"Modules:{ModuleName}";
}
