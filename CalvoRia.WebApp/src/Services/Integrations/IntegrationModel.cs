using CalvoRia.SharedKernel.Contracts.Scheduling;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>ERP connectors sort first. ErpConnector is the same category as Erp (the registry and the descriptors name it both ways).</summary>
public enum IntegrationCategory
{
    Erp,
    ErpConnector = Erp,
    Service,
}

public enum IntegrationStage { Live, ComingSoon, Planned }

public enum IntegrationState { Connected, ActiveErp, Attention, NeedsAttention, Offline, SwitchedOff, NotConfigured, ComingSoon, Planned }

public enum IntegrationTab { Overview, Supports, DataFlows, Connection, Settings, Activity }

public enum FlowDirection { IntoEngine, OutOfEngine }

public enum ErpActivation { Inactive, Active, ActiveAfterRestart, StopsAfterRestart }

/// <summary>A recurring job that moves data between the engine and an integration.</summary>
public sealed record IntegrationFlow
{
    public required string JobId { get; init; }
    public required string Name { get; init; }
    public required FlowDirection Direction { get; init; }
    public string? ModuleName { get; init; }
    /// <summary>A schedule the engine owns; the page shows it as fixed.</summary>
    public bool Managed { get; init; }
    public ScheduledJobDefinition? Definition { get; init; }
}

/// <summary>A flow an integration that is not built yet will carry.</summary>
public sealed record PlannedFlow(
    string Name,
    string Description,
    FlowDirection Direction,
    string? CronExpression,
    string? EventTrigger,
    string? TriggerNote,
    string Requires);

public interface IIntegrationRegistry
{
    IReadOnlyList<IntegrationDescriptor> All { get; }
    IReadOnlyList<IntegrationDescriptor> NavItems { get; }
    IntegrationDescriptor? Find(string id);
    bool IsModuleEnabled(IntegrationDescriptor integration);
    string RunningErpProvider { get; }
    string ConfiguredErpProvider { get; }
    IntegrationDescriptor? ActiveErp { get; }
    bool IsActiveErp(IntegrationDescriptor integration);
    IntegrationDescriptor? OwnerOf(string jobId);
    IntegrationDescriptor? OwnerOfHealthCheck(string checkName);
    IntegrationDescriptor? OwnerOfSettingsCategory(string category);
}

/// <summary>Reads one integration's committed settings and health into what its card shows.</summary>
public interface IIntegrationStatusProvider
{
    string IntegrationId { get; }

    IntegrationProbe Probe(IntegrationProbeContext context);
}

public sealed record IntegrationProbe
{
    public IReadOnlyList<IntegrationFact> Facts { get; init; } = [];
    public HealthStatus? Health { get; init; }
    public string? HealthDescription { get; init; }
    public bool SwitchedOff { get; init; }
    public string? OffReason { get; init; }
    public string? ConnectedLabel { get; init; }
}

/// <summary>What a provider may read: the committed configuration, whether its ERP runs, and a health check's last result by name.</summary>
public sealed record IntegrationProbeContext(IConfiguration Configuration, bool IsRunningErp, IReadOnlyDictionary<string, ComponentHealth> Checks)
{
    public ComponentHealth? Check(string name) => Checks.GetValueOrDefault(name);
}

public static class IntegrationText
{
    public static string CategoryTitle(IntegrationCategory category) => category switch
    {
        IntegrationCategory.Erp => "ERP",
        _ => "Services",
    };
}

public static class IntegrationJobIds
{
    public const string StatementDistributionSoltevik = "workflow-job-statementdistribution-soltevik";
}
