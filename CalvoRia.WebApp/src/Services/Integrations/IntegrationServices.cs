using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;
using CalvoRia.WebApp.Services.Scheduling;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>Each integration's state for its card, from its status provider and the health checks it answers to.</summary>
public sealed class IntegrationStatusService(
    IIntegrationRegistry registry,
    IEnumerable<IIntegrationStatusProvider> providers,
    IHealthCheckService healthChecks,
    IConfiguration configuration)
{
    public async Task<IReadOnlyDictionary<string, IntegrationStatus>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var checks = (await healthChecks.CheckHealthAsync(cancellationToken)).Components.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        return registry.All.ToDictionary(i => i.Id, i => StatusOf(i, checks), StringComparer.OrdinalIgnoreCase);
    }

    private IntegrationStatus StatusOf(IntegrationDescriptor integration, IReadOnlyDictionary<string, ComponentHealth> checks)
    {
        if (integration.Stage == IntegrationStage.Planned) return new IntegrationStatus(IntegrationState.Planned, "Planned");
        if (integration.Stage == IntegrationStage.ComingSoon) return new IntegrationStatus(IntegrationState.ComingSoon, "Coming soon");
        if (!registry.IsModuleEnabled(integration)) return new IntegrationStatus(IntegrationState.SwitchedOff, "Off", Hint: $"The {integration.ModuleName} module is off.");

        var running = registry.IsActiveErp(integration);
        if (integration.Category == IntegrationCategory.Erp && !running)
            return new IntegrationStatus(IntegrationState.Offline, "Not the active ERP");

        var provider = providers.FirstOrDefault(p => p.IntegrationId == integration.Id);
        if (provider is null)
            return new IntegrationStatus(running ? IntegrationState.ActiveErp : IntegrationState.Connected, "Connected");
        var probe = provider.Probe(new IntegrationProbeContext(configuration, running, checks));
        var status = probe switch
        {
            { SwitchedOff: true } => new IntegrationStatus(IntegrationState.SwitchedOff, "Off", Hint: probe.OffReason),
            { Health: HealthStatus.Unhealthy } => new IntegrationStatus(IntegrationState.NeedsAttention, "Unreachable", probe.HealthDescription),
            { Health: HealthStatus.Degraded } => new IntegrationStatus(IntegrationState.Attention, "Degraded", probe.HealthDescription),
            _ => new IntegrationStatus(running ? IntegrationState.ActiveErp : IntegrationState.Connected, probe.ConnectedLabel ?? (running ? "Active ERP" : "Connected")),
        };
        return status with { Facts = probe.Facts };
    }
}

/// <summary>Each integration's flows joined to their schedule rows.</summary>
public sealed class IntegrationFlowService(JobScheduleViewService schedules)
{
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<IntegrationFlowRow>>> GetRowsAsync(
        IReadOnlyList<IntegrationDescriptor> integrations, CancellationToken cancellationToken = default)
    {
        var definitions = integrations.SelectMany(i => i.Flows).Select(f => f.Definition ?? ScheduleDefinitions.ForFlow(f)).ToList();
        var rows = (await schedules.GetRowsAsync(definitions, cancellationToken)).ToDictionary(r => r.Definition.JobId, StringComparer.OrdinalIgnoreCase);
        return integrations.ToDictionary(
            i => i.Id,
            i => (IReadOnlyList<IntegrationFlowRow>)i.Flows.Where(f => rows.ContainsKey(f.JobId)).Select(f => new IntegrationFlowRow(f, rows[f.JobId])).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }
}
