using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Device state store that persists all certificate management state for a single FDMS device.
/// </summary>
/// <remarks>
/// <para>
/// Implementations must guarantee that <see cref="ReserveNextCounterAsync"/> is atomic
/// even under high concurrency. Use database transactions, for example:
/// </para>
/// <code>
/// // Pseudo-code illustration
/// using var transaction = ct.BeginTransaction();
/// var state = ct.DeviceStates.FirstOrDefault(d => d.DeviceId == deviceId);
/// state.ReceiptCounter++;
/// ct.SaveChanges();
/// transaction.Commit();
/// </code>
/// <para>
/// <strong>Receipt ID Allocation Strategy:</strong><br />
/// The spec requires <c>receiptID</c> to be unique per device and sequential.
/// The SDK achieves this by calling <see cref="ReserveNextCounterAsync"/> which
/// atomically increments and returns the global sequential number. The number returned
/// serves as the unique receiptID for that device session. Each device has its own
/// incrementing sequence, so no two receipts ever collide.
/// </para>
/// <para>
/// Register an implementation via the <c>storageProvider</c> parameter to
/// <see cref="FdmsSdkBuilder.UseStorageProvider(object, IStorageProvider)"/>.
/// </para>
/// </remarks>
public interface IFdmsStateStore : IAsyncDisposable
{
    /// <summary>
    /// Retrieves the persisted device state for the given device.
    /// </summary>
    /// <param name="deviceId">The FDMS device ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The persisted device state, or a new default state if none exists.</returns>
    Task<DeviceState> GetDeviceStateAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the device state to persistent storage.
    /// </summary>
    /// <param name="state">Device state to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SaveDeviceStateAsync(DeviceState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a device state exists for the given device ID.
    /// </summary>
    /// <param name="deviceId">The FDMS device ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if a device state exists, false otherwise.</returns>
    Task<bool> DeviceExistsAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a new device state to the store.
    /// Called during device initialization via OpenDayAsync.
    /// </summary>
    /// <param name="state">The device state to persist.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task AddDeviceStateAsync(DeviceState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically increments the receipt counter and returns a <see cref="CounterReservation"/>
    /// containing both the next counter value and the pre-computed unique receiptID.
    /// Must be thread-safe and use database-level atomicity (e.g., serializable transaction).
    /// </summary>
    /// <param name="deviceId">The FDMS device ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>
    /// A <see cref="CounterReservation"/> with sequential <c>ReceiptGlobalNo</c> and
    /// unique <c>ReceiptId</c>.
    /// </returns>
    Task<CounterReservation> ReserveNextCounterAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically marks that FDMS has been notified of the receipt for the given counter.
    /// Sets <c>InFlightReceiptNo = globalNo</c>. If the process crashes after this commit
    /// but before the FDMS HTTP response arrives, the next startup can detect the in-flight
    /// marker and recover gracefully. Must be called inside the same serialized transaction
    /// as the <c>HttpClient.SubmitReceiptAsync</c> call so the "sent" window is as narrow as
    /// possible.
    /// </summary>
    Task SetInFlightAsync(int deviceId, int globalNo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the in-flight marker once FDMS has confirmed the receipt (either accepted or
    /// rejected). A null <c>InFlightReceiptNo</c> means no uncertainty is outstanding.
    /// </summary>
    Task ClearInFlightAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the globalNo of any receipt that is in-flight (notified to FDMS but with
    /// an unconfirmed outcome), or <c>null</c> when no uncertainty is outstanding.
    /// </summary>
    Task<int?> GetInFlightAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the applicable taxes returned by FDMS for a device.
    /// Called automatically after a successful <c>GetConfigAsync</c> so that taxes are
    /// available locally without requiring an open day connection.
    /// </summary>
    Task SaveTaxesAsync(int deviceId, IReadOnlyList<ApplicableTax> taxes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all applicable taxes persisted for a device, or an empty list if none are stored yet.
    /// </summary>
    Task<IReadOnlyList<ApplicableTax>> GetTaxesAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a <see cref="ApplicableTax.TaxId"/> from the persisted tax table by matching
    /// <paramref name="taxPercent"/>. Returns <c>null</c> when no matching row exists.
    /// </summary>
    Task<int?> ResolveTaxIdAsync(int deviceId, decimal taxPercent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists per-receipt summary rows for the fiscal day closure and audit queries.
    /// <para>
    /// Robust upsert: the implementation must detect existing rows by the logical key
    /// <c>(DeviceId, FiscalDayNo, ReceiptGlobalNo)</c> and <em>update</em> their mutable
    /// columns in-place rather than relying solely on EF key-based inference.
    /// </para>
    /// </summary>
    Task SaveReceiptSummariesAsync(IReadOnlyList<FiscalDayReceiptSummary> summaries, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all per-receipt summary rows for the given device and fiscal day.
    /// </summary>
    Task<IReadOnlyList<FiscalDayReceiptSummary>> GetFiscalDaySummariesAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the highest <c>ReceiptGlobalNo</c> (<c>ReceiptCounter</c>) that has ever
    /// been persisted for the given device. Used to reconcile the local counter against
    /// FDMS if a crash occurred before <c>SaveDeviceStateAsync</c> committed.
    /// </summary>
    Task<int> GetMaxKnownGlobalNoAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes all <see cref="FiscalDayReceiptSummary"/> rows for the given device and
    /// fiscal day number. Called after the fiscal day is successfully closed and submitted,
    /// so a subsequent <c>FiscalDayCloseRequest</c> can never see the previous day's
    /// receipt summaries under the same fiscal day number.
    /// </summary>
    Task ClearFiscalDaySummariesAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueues a receipt that failed to submit for later retry.
    /// </summary>
    Task EnqueueOfflineReceiptAsync(OfflineReceipt receipt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves pending offline receipts for processing.
    /// </summary>
    Task<IReadOnlyList<OfflineReceipt>> GetPendingOfflineReceiptsAsync(int? deviceId, int skip, int take, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing offline receipt.
    /// </summary>
    Task SaveOfflineReceiptAsync(OfflineReceipt receipt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an offline receipt from the queue.
    /// </summary>
    Task<bool> RemoveOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counts of offline queue items by status.
    /// </summary>
    Task<OfflineQueueStatusData> GetOfflineQueueStatusAsync(int? deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the count of receipts in <see cref="OfflineReceiptStatus.Failed"/> status,
    /// split by <see cref="OfflineReceipt.IsPermanentFailure"/>.
    /// <c>Permanent</c> covers known FDMS/HTTP errors (400, 401, 422) that will never
    /// self-heal; <c>Transient</c> covers timeouts and 5xx where retrying may succeed.
    /// When <paramref name="deviceId"/> is supplied the counts are scoped to that device only.
    /// </summary>
    Task<(int Transient, int Permanent)> GetFailedReceiptCountsAsync(int? deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only the failed receipts that are candidates for retry —
    /// i.e. <see cref="OfflineReceipt.IsPermanentFailure"/> is <c>false</c>
    /// (transient failures: timeouts, 5xx, circuit-breaker rejections) and
    /// <see cref="OfflineReceipt.ReservedCounter"/> is set.
    /// <para>
    /// Permanently-failed receipts (<see cref="OfflineReceipt.IsPermanentFailure"/> <c>= true</c>,
    /// e.g. 400/401/422 known FDMS errors) are gate-blocked because their reservations must
    /// be preserved until a human operator explicitly removes them. Use
    /// <see cref="GetOfflineReceiptsByInvoiceNoAsync"/> to retrieve those.
    /// </para>
    /// </summary>
    Task<IReadOnlyList<OfflineReceipt>> GetRetryableOfflineReceiptsAsync(Guid? receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a single offline receipt by its ID, or null if not found.
    /// </summary>
    Task<OfflineReceipt?> GetOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets receipts stuck in <see cref="OfflineReceiptStatus.Processing"/> whose claim time
    /// (<see cref="OfflineReceipt.NextRetryAt"/>) is older than <paramref name="threshold"/>.
    /// Returns the number of rows reset.
    /// </summary>
    Task<int> ResetStaleProcessingReceiptsAsync(TimeSpan threshold, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets all <see cref="OfflineReceiptStatus.Failed"/> receipts where
    /// <see cref="OfflineReceipt.IsPermanentFailure"/> is <c>false</c> back to
    /// <see cref="OfflineReceiptStatus.Pending"/>, preserving their
    /// <c>ReservedCounter</c> and <c>ReservedGlobalNo</c>.
    /// <paramref name="deviceId"/> may be supplied for a device-scoped reset once the
    /// underlying condition (offline, certificate restored) is confirmed resolved
    /// for that device, or omitted to reset all transient failures globally.
    /// Permanently-failed receipts (400/401/422) are never reset — they require
    /// explicit operator intervention. Returns the number of rows reset.
    /// </summary>
    Task<int> ResetTransientFailedReceiptsAsync(int? deviceId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes <see cref="OfflineReceiptStatus.Failed"/> receipts whose
    /// <see cref="OfflineReceipt.CreatedAt"/> is older than <paramref name="retention"/>.
    /// Returns the number of rows removed. Remove receipts manually to free the device counter.
    /// </summary>
    Task<int> CleanupExpiredFailedReceiptsAsync(TimeSpan retention, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns up to <paramref name="batchSize"/> receipts that are ready to be processed
    /// (Pending, or Failed with <c>NextRetryAt</c> elapsed and attempts remaining).
    /// </summary>
    Task<IReadOnlyList<OfflineReceipt>> GetProcessableOfflineReceiptsAsync(int batchSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically transitions a receipt from Pending to Processing so that no two
    /// concurrent processor runs can submit the same receipt twice. Returns
    /// <c>true</c> only to the single caller that wins the race; all others receive
    /// <c>false</c> and should skip to the next receipt. Must be backed by a
    /// DB-level compare-and-swap (e.g. an UPDATE ... WHERE Status = 0 whose
    /// affected-row count is checked) to be safe under concurrency.
    /// </summary>
    Task<bool> TryClaimOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts receipts currently in <see cref="OfflineReceiptStatus.Pending"/> status
    /// whose <see cref="OfflineReceipt.CreatedAt"/> is earlier than
    /// <paramref name="cutoff"/>.  Used by
    /// <see cref="Abstractions.IReceiptValidator"/> to enforce
    /// <see cref="OfflineReceiptOptions.MaxPendingOfflineReceipts"/>.
    /// </summary>
    Task<int> CountPendingReceiptsBeforeAsync(DateTime cutoff, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the offline receipt whose <see cref="OfflineReceipt.ReservedGlobalNo"/>
    /// matches <paramref name="receiptGlobalNo"/> for the given device, or <c>null</c>
    /// if no such offline receipt exists.
    /// <para>
    /// Used by <see cref="Operations.IHealthOperations.TestCreditNoteAsync"/> and
    /// <see cref="Operations.IHealthOperations.TestDebitNoteAsync"/> to
    /// locate the original submission so its <c>ReceiptCounter</c> can be forwarded in the
    /// note body, which is required by ZIMRA debit/credit note base templates.
    /// </para>
    /// </summary>
    Task<OfflineReceipt?> GetOfflineReceiptByGlobalNoAsync(
        int deviceId,
        int receiptGlobalNo,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OfflineReceipt?>(null);

    /// <summary>
    /// Returns the first offline receipt whose FDMS submission payload contains
    /// a matching <c>receiptNo</c> (debit/credit note invoice number) for the
    /// given device, or <c>null</c> when no such receipt exists.
    /// </summary>
    Task<OfflineReceipt?> GetOfflineReceiptByInvoiceNoAsync(
        int deviceId,
        string invoiceNo,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OfflineReceipt?>(null);

    /// <summary>
    /// Returns every offline receipt whose FDMS submission payload contains a
    /// matching <c>receiptNo</c> (debit/credit note invoice number) for the given
    /// device, ordered oldest-first.
    ///
    /// <para>
    /// The default implementation delegates to the singular
    /// <see cref="GetOfflineReceiptByInvoiceNoAsync"/> and wraps its result in a
    /// single-element list (or an empty list when nothing matches), preserving
    /// backward compatibility for third-party implementations that only override
    /// the singular form.  Concrete store implementations should override this
    /// method to return all matching entries without the early-exit semantics of
    /// the singular lookup.
    /// </para>
    ///
    /// <para>
    /// Callers that need to enforce max-credit-note limits or aggregate payment
    /// amounts across multiple credit notes for the same original receipt should
    /// call this method rather than the singular form.
    /// </para>
    /// </summary>
    async Task<IReadOnlyList<OfflineReceipt>> GetOfflineReceiptsByInvoiceNoAsync(
        int deviceId,
        string invoiceNo,
        CancellationToken cancellationToken = default)
    {
        // Default for stores that only implement the singular lookup: it yields at most one match
        // even when several receipts share the invoice number, so count or sum checks over credit
        // notes may see too little.
        var entry = await GetOfflineReceiptByInvoiceNoAsync(deviceId, invoiceNo, cancellationToken);
        if (entry is not null)
            return [entry];

        // An empty list rather than null when nothing matches, so callers can count or iterate
        // without a null check.
        return [];
    }
}

/// <summary>
/// Container for offline queue status data.
/// </summary>
public sealed record OfflineQueueStatusData(
    int PendingCount,
    int ProcessingCount,
    int FailedCount,
    int CompletedCount,
    DateTime? OldestPendingAt,
    DateTime? LastSuccessAt);
