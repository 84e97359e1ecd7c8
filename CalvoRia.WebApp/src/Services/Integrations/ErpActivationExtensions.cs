using CalvoRia.Modules.EInvoicing;
using CalvoRia.SharedKernel.Configuration.Jobs;
using Microsoft.Extensions.Options;
namespace CalvoRia.WebApp.Services.Integrations;
/// <summary>
/// Where an ERP deployment stands against the provider it runs and the one it
/// is set to run next.
/// </summary>
public static class ErpActivationExtensions
{
    /// <summary>
    /// Where this ERP deployment stands, for the page it is showing.
    /// </summary>
    public static ErpActivation Activation(this IIntegrationRegistry registry, IntegrationDescriptor erp)
    {
        var running = registry.IsActiveErp(erp);
        // Only ERP-category descriptors that have an ErpProvider can be configured, and the
        // comparison ignores case.
        var configured = erp.Category == IntegrationCategory.Erp
            && erp.ErpProvider is { } provider
            && string.Equals(provider, registry.ConfiguredErpProvider, StringComparison.OrdinalIgnoreCase);

        // A provider that is running but no longer configured stops after restart. One that is
        // configured but not yet running becomes active after restart.
        return (running, configured) switch
        {
            (true, true) => ErpActivation.Active,
            (true, false) => ErpActivation.StopsAfterRestart,
            (false, true) => ErpActivation.ActiveAfterRestart,
            _ => ErpActivation.Inactive,
        };
    }

    /// <summary>True when the provider the deployment runs is not the one it is set to run next.</summary>
    public static bool ErpSwitchPending(this IIntegrationRegistry registry)
        => !string.Equals(
            registry.RunningErpProvider, registry.ConfiguredErpProvider, StringComparison.OrdinalIgnoreCase);
}
