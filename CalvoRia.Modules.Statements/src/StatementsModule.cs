/*
 * Describes the Statements module to the host: fixed name, assembly version, enabled by default,
 * no dependencies.
 */
using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.Statements;

/// <summary>
/// Statements module implementation
/// </summary>
public sealed class StatementsModule : IModule
{
    public const string Name = "Statements";

    public string ModuleName => Name;
    /// <summary>
    /// Falls back to "1.0.0" when the assembly has no informational version attribute.
    /// </summary>
    public string ModuleVersion => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
    public bool IsEnabledByDefault => true;
    public IReadOnlyList<string> Dependencies => Array.Empty<string>();
}
