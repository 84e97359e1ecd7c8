namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Result of submitting a receipt to the durable queue.
/// </summary>
public sealed record EnqueueResult
{
    /// <summary>
    /// Identifies the queued receipt, so later status lookups can be matched to it.
    /// </summary>
    public required Guid ReceiptId { get; init; }

    /// <summary>
    /// Ordinal position within the current fiscal day queue. Not the fiscal counter number.
    /// </summary>
    public required int QueuePosition { get; init; }
}
