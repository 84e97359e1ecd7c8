using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Status of a submitted receipt while the queue processor is running.
/// </summary>
public sealed record ReceiptDeliveryStatus
{
    /// <summary>
    /// The queue entry ID this status tracks; stays the same across retries of the same receipt.
    /// </summary>
    public required Guid QueueId { get; init; }
    public required ReceiptDeliveryState State { get; init; }
    public long? ZimraReceiptId { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so callers can enumerate without checks.
    /// </summary>
    public IReadOnlyList<ReceiptValidationIssue> ValidationIssues { get; init; } = [];
    public string? LastError { get; init; }
}
