using System.ComponentModel.DataAnnotations;

namespace Telvonex.FDMS.Contracts.Data.Entities;

/// <summary>
/// One queued receipt awaiting submission. ReceiptData holds the serialized receipt;
/// ReservedCounter and ReservedGlobalNo keep the counter slot taken before going offline, so
/// removing the row is what frees that slot for the device.
/// </summary>
public class OfflineReceipt
{
    /// <summary>
    /// Guid key, so a row can be created and enqueued without a round trip to the store for an
    /// identity value.
    /// </summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>
    /// Queues are grouped per device and each device's receipts are processed in order to keep
    /// counter order intact.
    /// </summary>
    public int DeviceId { get; set; }

    public required string ReceiptData { get; set; }

    /// <summary>
    /// Moves Pending to Processing only through TryClaimOfflineReceiptAsync; rows stuck in
    /// Processing past StaleRecordThreshold are reset to Pending.
    /// </summary>
    public OfflineReceiptStatus Status { get; set; }

    /// <summary>
    /// Compared with OfflineQueueOptions.MaxRetries; once the retries are used up the row stays
    /// Failed instead of being picked up again.
    /// </summary>
    public int AttemptCount { get; set; }

    /// <summary>
    /// Pending-count cutoffs and failed-receipt retention measure age from this value rather
    /// than from the last attempt.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Null means eligible at once; a Failed row is only picked up again after this time has
    /// passed.
    /// While Processing it holds the claim time.
    /// </summary>
    public DateTime? NextRetryAt { get; set; }

    public string? LastError { get; set; }

    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Serialized <see cref="Models.Dtos.ReceiptSubmissionResult"/> stored when the
    /// receipt permanently failed. Allows <c>GetPendingReceiptAsync</c> to return a
    /// realistic rejection result even after a process restart.
    /// </summary>
    public string? SubmissionResult { get; set; }

    /// <summary>
    /// <c>true</c> when the original receipt was successfully signed locally before the
    /// network failure. Signatures are stored in the JSON blob so no extra column is needed
    /// for data retrieval, but this explicit flag makes status inspection straightforward
    /// without deserialising the full receipt.
    /// </summary>
    public bool IsSigned { get; set; }

    /// <summary>
    /// The global counter (<c>ReceiptCounter</c>) reserved by
    /// <see cref="Abstractions.IFdmsStateStore.ReserveNextCounterAsync"/> for this receipt.
    /// </summary>
    public int? ReservedCounter { get; set; }

    /// <summary>
    /// The globally-unique receipt number (<c>DeviceId · 10000000 + ReceiptCounter</c>)
    /// reserved together with <see cref="ReservedCounter"/>.
    /// </summary>
    public int? ReservedGlobalNo { get; set; }

    /// <summary>
    /// The fiscal day number that was open when this receipt was signed and reserved.
    /// Used to gate processing: the receipt is deferred while the FDMS fiscal day still
    /// matches this value and an explicit CloseDay operation is pending.
    /// Remains <c>null</c> for receipts that were not signed before going offline.
    /// </summary>
    public int? FiscalDayNo { get; set; }

    /// <summary>
    /// <c>true</c> when the receipt failed with a non-transient HTTP status
    /// (<c>400</c>, <c>401</c>, <c>422</c>) — known errors that can never
    /// succeed even after a retry. Receipts with this flag are excluded from
    /// the retry queue and will be purged automatically after
    /// <c>OfflineQueueOptions.FailedReceiptRetention</c> if one is configured.
    /// All other <see cref="OfflineReceiptStatus.Failed"/> receipts
    /// (timeouts, <c>500 Internal Server Error</c>, circuit-breaker
    /// rejections, etc.) are considered transient and retained indefinitely
    /// so the counter reservation is preserved until the issue resolves.
    /// </summary>
    public bool IsPermanentFailure { get; set; }
}
