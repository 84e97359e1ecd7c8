using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Offline-queue and self-draining operations that keep receipts flowing to ZIMRA when the network fluctuates.
/// Receipts with a matching fiscal day are queued and later submitted via the existing fiscal counter mechanism; the SDK flushes the queue automatically when connectivity returns.
/// </summary>
public interface IOfflineQueueOperations
{
    /// <summary>
    /// Builds a receipt from the builder, signs it locally (fiscalise: receiptGlobalNo, counters, hash), and enqueues for submission.
    /// The device timer task processes the queue when the network returns.
    /// </summary>
    Task<Result<EnqueueResult>> EnqueueAsync(int deviceId, Action<IReceiptBuilder> configure, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueues an already fiscalised receipt (from FiscalizeInvoiceAsync/CreditNote/DebitNote) for deferred submission with optional rollover handling.
    /// </summary>
    Task<Result<EnqueueResult>> EnqueueFiscalizedAsync(int deviceId, Receipt receipt, CancellationToken cancellationToken = default);

    /// <summary>
    /// When deviceId is null, the status covers every device's queue.
    /// </summary>
    Task<QueueStatus> GetStatusAsync(int? deviceId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged read of pending items; skip and take default to the first 100.
    /// </summary>
    Task<List<OfflineReceipt>> GetPendingAsync(int? deviceId = null, int skip = 0, int take = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// With a null receiptId, retries everything eligible; returns how many entries were retried.
    /// </summary>
    Task<int> RetryAsync(Guid? receiptId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when no entry with that id is removed.
    /// </summary>
    Task<bool> RemoveAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports whether a given global number was submitted, rejected, stored invalid or is still
    /// pending.
    /// </summary>
    Task<ReceiptDeliveryStatus> GetDeliveryStatusAsync(int deviceId, int receiptGlobalNo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no signed receipt matches the invoice number for that device.
    /// </summary>
    Task<SignedReceiptRecord?> FindByInvoiceNoAsync(int deviceId, string invoiceNo, CancellationToken cancellationToken = default);
}

// Second copies of EnqueueResult/QueueStatus: Telvonex.FDMS and CalvoRia.Modules.Fiscalization use the records in EnqueueResult.cs / QueueStatus.cs.
#if FDMS_QUEUE_CLASS_COPIES
/// <summary>
/// Id identifies the queue entry; ReceiptGlobalNo is already assigned at enqueue time, because the
/// receipt is fiscalised before queueing.
/// </summary>
public class EnqueueResult
{
    public Guid Id { get; init; }
    public int ReceiptGlobalNo { get; init; }
}

/// <summary>
/// Per-state counts for the queue; TooLarge has no matching OfflineReceiptStatus value, so it is
/// counted separately.
/// </summary>
public class QueueStatus
{
    public int Pending { get; set; }
    public int Processing { get; set; }
    public int TooLarge { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
    public int Total { get; set; }
    public List<string> Errors { get; set; } = new();
}

#endif

/// <summary>
/// StoredInvalid is a separate state from Rejected.
/// </summary>
public enum ReceiptDeliveryState
{
    Pending,
    Submitted,
    Rejected,
    StoredInvalid
}
