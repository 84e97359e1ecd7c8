using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.Fiscalization;

/// <summary>
/// Implements the IModule contract for the Fiscalization module.
/// Discovered by the Host via reflection across loaded assemblies.
/// </summary>
public sealed class FiscalizationModule : IModule
{
    public string ModuleName => "Fiscalization";

    /// <summary>
    /// Uses the assembly's informational version when present, otherwise reports "1.0.0".
    /// </summary>
    public string ModuleVersion =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0.0";

    public bool IsEnabledByDefault => true;

    public IReadOnlyList<string> Dependencies => Array.Empty<string>();
}
