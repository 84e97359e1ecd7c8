namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// A receipt that has been signed and queued. Storing the signed JSON allows
/// the device to replay the exact same receipt during recovery.
/// </summary>
/// <param name="QueueId">The queue entry ID.</param>
/// <param name="ReservedGlobalNo">Reserved counter number (if any).</param>
/// <param name="ReservedCounter">Reserved fiscal day counter (if any).</param>
/// <param name="ReceiptJson">The exact signed JSON submitted to the server.</param>
/// <param name="CreatedAt">When the receipt was signed.</param>
public sealed record SignedReceiptRecord(
    Guid QueueId,
    int? ReservedGlobalNo,
    int? ReservedCounter,
    string ReceiptJson,
    DateTime CreatedAt);
