using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Lifecycle operations for the offline receipt queue.
/// When <c>AutoEnqueueOnFailure</c> is enabled and a submission fails with an
/// infrastructure error, <see cref="SubmitReceiptAsync"/> enqueues the receipt
/// automatically and returns a placeholder result. A background processor (or
/// <see cref="ProcessAsync"/>) then drives each item through the normal
/// sign → submit → persist flow.
/// </summary>
public interface IOfflineQueueOperations
{
    /// <summary>
    /// Validates a receipt without submitting it.
    /// Use this to pre-check a receipt before calling <see cref="SubmitReceiptAsync"/>.
    /// </summary>
    /// <param name="receipt">The receipt to validate.</param>
    /// <returns>A validation result containing any error messages.</returns>
    Task<ValidationResult> ValidateReceiptAsync(Receipt receipt);

    /// <summary>
    /// Submits a fiscal receipt to FDMS.
    ///
    /// When <c>AutoEnqueueOnFailure</c> is <c>true</c> (set via
    /// <see cref="Configuration.OfflineQueueOptions.AutoEnqueueOnFailure"/>),
    /// infrastructure errors (network timeout, upstream 5xx, circuit-breaker
    /// rejection) cause the receipt to be signed and enqueued rather than
    /// surfacing the exception; a <see cref="FiscalDayStatus.SubmissionBuffered"/>
    /// placeholder result is returned instead. The queued receipt is retried
    /// automatically by the background processor or when you call
    /// <see cref="ProcessAsync"/> manually.
    /// </summary>
    Task<ReceiptSubmissionResult> SubmitReceiptAsync(
        Receipt receipt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current status of pending offline receipts in the queue.
    /// </summary>
    Task<OfflineQueueStatus> GetQueueStatusAsync(
        int? deviceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes all eligible pending offline receipts.
    /// Call this after network connectivity is restored, or to trigger an early retry.
    /// </summary>
    /// <param name="receiptId">Optional specific receipt to process. If null, processes all eligible receipts.</param>
    /// <param name="deviceId">Optional device filter. When set, only receipts belonging to this device are processed.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A collection of results, one per processed receipt, containing the processing status.</returns>
    Task<IReadOnlyList<OfflineReceiptProcessPayload>> ProcessAsync(
        Guid? receiptId = null,
        int? deviceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually removes a specific receipt from the offline queue.
    /// Releases the reserved counter so the device can recover on next successful submission.
    /// </summary>
    /// <param name="receiptId">The unique ID of the receipt to remove from the queue.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns><c>true</c> if the receipt was found and removed; <c>false</c> if the ID does not exist.</returns>
    Task<bool> RemoveOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Permanently deletes all <see cref="OfflineReceiptStatus.Failed"/> receipts from
    /// the queue, releasing their reserved counter slots so the device state can self-heal
    /// on the next successful submission.
    /// When <paramref name="deviceId"/> is <c>null</c> all devices' failed receipts are removed.
    /// Returns the number of receipts deleted.
    /// </summary>
    Task<int> RemoveFailedAsync(int? deviceId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets the <c>AttemptCount</c> and <c>NextRetryAt</c> fields of an existing
    /// offline queue entry <em>without</em> creating a new row or submitting the
    /// receipt to the ZIMRA FDMS backend.
    /// <para>
    /// Use this when a transient network outage or environment issue caused the
    /// original submission to fail and you want the queue processor to pick the
    /// entry up again once the underlying problem has been resolved.  Because the
    /// entry already carries the correct <c>ReservedCounter</c> and
    /// <c>ReservedGlobalNo</c>, no additional reservation is made and the receipt
    /// is not duplicated anywhere.
    /// </para>
    /// <para>
    /// The entry is also returned to <see cref="OfflineReceiptStatus.Pending"/>
    /// status so the periodic queue processor can process it in the normal way.
    /// </para>
    /// </summary>
    /// <param name="receiptId">The ID of the offline queue entry to reset.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ResetRetryAttemptsAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every pending or failed offline receipt whose <em>original</em>
    /// fiscal-invoice number matches <paramref name="invoiceNo"/> for the given device.
    /// <para>
    /// Unlike the singular <see cref="Abstractions.IFdmsStateStore.GetOfflineReceiptByInvoiceNoAsync"/> lookup, this
    /// method returns <em>all</em> matches so the caller can aggregate payment amounts and
    /// verify the total credit-note count before accepting a new credit-debit note.  The
    /// results are ordered oldest-first.
    /// </para>
    /// </summary>
    /// <param name="deviceId">The FDMS device ID.</param>
    /// <param name="invoiceNo">The original invoice number to search for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<IReadOnlyList<OfflineReceipt>> GetOfflineReceiptsByInvoiceNoAsync(
        int deviceId,
        string invoiceNo,
        CancellationToken cancellationToken = default);
}
