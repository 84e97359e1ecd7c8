namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Summary of local queue state for diagnostics.
/// </summary>
public sealed record QueueStatus
{
    /// <summary>
    /// Counts per queue state, so together they describe every entry in the local queue.
    /// </summary>
    public required int PendingCount { get; init; }
    public required int ProcessingCount { get; init; }
    public required int FailedCount { get; init; }
    public required int CompletedCount { get; init; }
    /// <summary>
    /// Null when no entry is pending.
    /// </summary>
    public DateTime? OldestPendingAt { get; init; }
    /// <summary>
    /// Null when no receipt has succeeded yet.
    /// </summary>
    public DateTime? LastSuccessAt { get; init; }
}
