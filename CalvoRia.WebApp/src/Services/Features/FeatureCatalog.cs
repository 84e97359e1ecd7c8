using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.WebApp.Services.Features.BuiltInFeatures;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Features;

public interface IFeatureCatalog
{
    IReadOnlyList<FeatureDescriptor> All { get; }

    FeatureDescriptor? BySwitchKey(string switchKey);
}

public sealed class FeatureCatalog : IFeatureCatalog
{
    public IReadOnlyList<FeatureDescriptor> All { get; } =
        [BuiltInFeatureList.Payments, BuiltInFeatureList.Statements, BuiltInFeatureList.Payslips, FiscalCompliance.Descriptor, BuiltInFeatureList.EInvoicing];

    public FeatureDescriptor? BySwitchKey(string switchKey) =>
        All.FirstOrDefault(f => string.Equals(f.SwitchKey, switchKey, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Reads the feature switches and what the integrations supply.</summary>
public sealed class FeatureService(
    IFeatureCatalog catalog,
    IConfiguration configuration,
    IModuleRegistry modules,
    IIntegrationRegistry integrations,
    IEnumerable<IIntegrationStatusProvider> providers)
{
    /// <summary>
    /// Configured is the saved switch (its default when unset); Running is what the engine started
    /// with: the module's enabled state, or the saved switch for a feature without a module.
    /// </summary>
    public static FeatureSwitch ReadSwitch(FeatureDescriptor feature, IConfiguration configuration, IModuleRegistry modules)
    {
        var configured = configuration.GetValue(feature.SwitchKey, feature.OnByDefault);
        var running = feature.ModuleName is { } module ? modules.GetModule(module)?.IsEnabled ?? false : configured;
        return new FeatureSwitch(configured, running);
    }

    public Task<FeatureFacts> GetFactsAsync(CancellationToken cancellationToken = default)
    {
        var switches = catalog.All.ToDictionary(f => f.Id, f => ReadSwitch(f, configuration, modules));
        var supply = integrations.All.Select(i =>
        {
            var running = integrations.IsActiveErp(i);
            var probe = providers.FirstOrDefault(p => p.IntegrationId == i.Id)
                ?.Probe(new IntegrationProbeContext(configuration, running, new Dictionary<string, ComponentHealth>()));
            var state = i.Planned ? IntegrationState.Planned
                : probe is null ? IntegrationState.NotConfigured
                : probe.SwitchedOff ? IntegrationState.SwitchedOff
                : probe.Health == HealthStatus.Unhealthy ? IntegrationState.Offline
                : probe.Health == HealthStatus.Degraded ? IntegrationState.Attention
                : IntegrationState.Connected;
            return new IntegrationSupply(i, new IntegrationStatus(state, state.ToString()) { Facts = probe?.Facts ?? [] }, running);
        }).ToList();
        return Task.FromResult(new FeatureFacts(catalog.All, switches, supply));
    }
}
