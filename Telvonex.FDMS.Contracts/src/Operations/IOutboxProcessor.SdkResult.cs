using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Lifecycle operations for the offline receipt outbox.
/// When <c>AutoEnqueueOnFailure</c> is enabled and a submission fails with an
/// infrastructure error, <see cref="SubmitReceiptAsync"/> enqueues the receipt
/// automatically and returns a placeholder result. A background processor (or
/// <see cref="ProcessAsync"/>) then drives each item through the normal
/// sign → submit → persist flow.
/// </summary>
public interface IOutboxProcessor
{
    /// <summary>
    /// Checks the receipt locally only; nothing is signed, reserved or sent, so no counter is used.
    /// </summary>
    Task<ValidationResult> ValidateReceiptAsync(Receipt receipt);

    /// <summary>
    /// Submits a fiscal receipt to FDMS.
    ///
    /// When <c>AutoEnqueueOnFailure</c> is <c>true</c> (set via
    /// <see cref="Configuration.OutboxOptions.AutoEnqueueOnFailure"/>),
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
    /// Queue counts for one device, or for every device when deviceId is null, wrapped in an action
    /// result rather than thrown on failure.
    /// </summary>
    Task<FdmsActionResult<QueueStatus>> GetQueueStatusAsync(
        int? deviceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drives eligible outbox rows through submission, or only the given row when receiptId is set,
    /// and returns one payload per row handled.
    /// </summary>
    Task<IReadOnlyList<OutboxProcessPayload>> ProcessAsync(
        Guid? receiptId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a single row and frees its reserved counter slot; false when no row has that ID.
    /// </summary>
    Task<bool> RemoveOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Permanently deletes all <see cref="OutboxStatus.Failed"/> receipts from
    /// the outbox, releasing their reserved counter slots so the device state can self-heal
    /// on the next successful submission.
    /// When <paramref name="deviceId"/> is <c>null</c> all devices' failed receipts are removed.
    /// Returns the number of receipts deleted.
    /// </summary>
    Task<int> RemoveFailedAsync(int? deviceId = null, CancellationToken cancellationToken = default);
}
