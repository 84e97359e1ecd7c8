namespace CalvoRia.SharedKernel.Models;

/// <summary>How fresh the worker's last heartbeat is (see <see cref="HeartbeatStatus.Health"/>).</summary>
public enum HeartbeatHealth
{
    Unknown,
    Healthy,
    Warning,
    Critical
}

/// <summary>The two postings a processor settlement makes: the net transfer and the processor's fee.</summary>
public enum SettlementLeg
{
    Net,
    Fee
}

/// <summary>Where in the payment's way to the ERP the failure happened.</summary>
public enum SoltevikFailureStage
{
    ErpPosting,
    ErpLookup
}

/// <summary>Whether Soltevik may retry the posting (Transient) or must mark it failed (Permanent).</summary>
public enum SoltevikErpFailureCategory
{
    Unknown,
    Transient,
    Permanent
}

/// <summary>Whether a fiscal receipt reached ZIMRA for a transaction.</summary>
public enum FiscalDeliveryState
{
    Pending,
    Failed,
    NotApplicable
}

/// <summary>A transaction's fiscal delivery state with a human-readable detail.</summary>
public sealed record FiscalDelivery(FiscalDeliveryState State, string? Detail = null);

/// <summary>The installer manifest Soltevik approves for an instance.</summary>
public sealed record SyncUpdateManifest
{
    public string Channel { get; init; } = "stable";
    public string? ApprovedVersion { get; init; }
    public string? MinimumVersion { get; init; }
    public string? RollbackVersion { get; init; }
    public string? InstallerUrl { get; init; }
    public string? Sha256 { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool UpdateRequired { get; init; }
    public bool RollbackRequired { get; init; }
    public string Status { get; init; } = "NoPolicy";
}
