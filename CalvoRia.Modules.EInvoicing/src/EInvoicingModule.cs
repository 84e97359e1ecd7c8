using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.EInvoicing;

/// <summary>
/// The e-invoicing module: off until <c>Modules:EInvoicing:Enabled</c> is true, since it needs a
/// council linked to the platform and an ERP with a counter ledger.
/// </summary>
public sealed class EInvoicingModule : IModule
{
    public const string Name = "EInvoicing";

    public string ModuleName => Name;

    public string ModuleVersion =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0.0";

    public bool IsEnabledByDefault => false;

    public IReadOnlyList<string> Dependencies => [];
}
