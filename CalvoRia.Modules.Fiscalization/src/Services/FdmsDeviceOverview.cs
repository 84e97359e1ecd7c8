using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Unified snapshot of everything an operator needs to see and act on for FDMS.
/// Composed from server queries, cached device configuration and local state.
/// </summary>
public sealed record FdmsDeviceOverview
{
    public required bool IsEnabled { get; init; }
    /// <summary>
    /// Null when the device ID could not be resolved, for example when fiscalization is disabled or
    /// not configured.
    /// </summary>
    public int? DeviceId { get; init; }
    public string Environment { get; init; } = string.Empty;

    // --- Cached device configuration ---
    public CachedDeviceConfig? Config { get; init; }
    public TimeSpan? ConfigAge { get; init; }

    // --- Live server queries ---
    public IReadOnlyList<TaxRate> RegisteredTaxes { get; init; } = Array.Empty<TaxRate>();
    public ServerFiscalDay? ServerDay { get; init; }
    public TimeSpan? StatusAge { get; init; }  // time since the last status fetch

    // --- Local state ---
    public LocalFiscalDay? LocalDay { get; init; }
    public string? DayMismatch { get; init; }  // non-null when the local and server fiscal days differ

    /// <summary>
    /// The record does not set this itself, so whoever builds the record must assign it before it
    /// is read.
    /// </summary>
    public QueueSummary Queue { get; init; } = null!;

    // Aggregated from the fields above
    public string? CloseBlockedReason { get; init; }

    /// <summary>
    /// Non-null when critical fiscalization configuration fields are missing or invalid.
    /// Distinct from CloseBlockedReason — these are static config issues, not operational blockers.
    /// </summary>
    public IReadOnlyList<string> ConfigurationErrors { get; init; } = Array.Empty<string>();

    // FDMS server is not reachable
    public string? ServerUnreachableReason { get; init; }

    // Bundled live queries
    public ServerCheck? Server { get; init; }

    // What the device knows about its connection
    public DeviceConnection? Connection { get; init; }

    // Local receipt counters per fiscal day
    public ReceiptCounters? Counters { get; init; }

    // Derived conveniences
    public bool CertificateExpiringSoon => Config?.CertificateValidTo is { } c &&
        c <= DateTime.UtcNow.AddDays(30);
    /// <summary>
    /// A certificate that is already expired is also reported as expiring soon, because the 30-day
    /// window includes the past.
    /// </summary>
    public bool CertificateExpired => Config?.CertificateValidTo is { } c && c <= DateTime.UtcNow;
    /// <summary>
    /// A missing age means the configuration was never fetched, and that counts as stale; so does
    /// one older than 24 hours.
    /// </summary>
    public bool ConfigStale => ConfigAge is not { } a || a > TimeSpan.FromHours(24);
    /// <summary>
    /// Status uses a tighter one-hour limit, and a status that was never fetched also counts as
    /// stale.
    /// </summary>
    public bool StatusStale => StatusAge is not { } a || a > TimeSpan.FromHours(1);
}
