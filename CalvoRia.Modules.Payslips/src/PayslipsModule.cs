/*
 * Describes the Payslips module to the host as a module with no dependencies that stays off until
 * an operator enables it.
 */
using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.Payslips;

public sealed class PayslipsModule : IModule
{
    public const string Name = "Payslips";

    public string ModuleName => Name;

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no informational version attribute.
    /// </summary>
    public string ModuleVersion =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0.0";

    public bool IsEnabledByDefault => false;

    public IReadOnlyList<string> Dependencies => [];
}
