namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Provides access to registered modules and their configuration.
/// </summary>
public interface IModuleRegistry
{
    /// <summary>
    /// Gets all registered modules.
    /// </summary>
    /// <returns>List of module information objects.</returns>
    IReadOnlyList<ModuleInfo> GetAllModules();
    
    /// <summary>
    /// Gets a specific module by name.
    /// </summary>
    /// <param name="moduleName">The module name.</param>
    /// <returns>The module information or null if not found.</returns>
    ModuleInfo? GetModule(string moduleName);
    
    /// <summary>
    /// Gets only enabled modules.
    /// </summary>
    /// <returns>List of enabled module information objects.</returns>
    IReadOnlyList<ModuleInfo> GetEnabledModules();
}
