using System.Reflection;

using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.ErpIntegration;

/// <summary>
/// ERP Integration module - provides abstraction layer for external ERP systems.
/// Exposes IErpService to other modules.
/// </summary>
public sealed class ErpIntegrationModule : IModule
{
    /// <inheritdoc />
    public string ModuleName => "ErpIntegration";

    /// <inheritdoc />
    public string ModuleVersion => 
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "1.0.0";

    /// <inheritdoc />
    public bool IsEnabledByDefault => true;

    /// <inheritdoc />
    public IReadOnlyList<string> Dependencies => [];
}
