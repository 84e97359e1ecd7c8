/*
 * Persists fiscal device state, per-device tax tables, fiscal-day receipt summaries and an offline
 * receipt queue through a single EF Core context. Each data operation runs inside SerializedAsync,
 * so calls made through one store instance take turns on that shared context. Derived classes
 * supply only the counter step ReserveNextCounterCoreAsync, which the base also runs under the
 * same gate. Offline receipts move from Pending to Processing through TryClaimOfflineReceiptAsync.
 * They return to Pending through the stale and transient-failure resets, and Failed rows are
 * deleted once they are older than a retention window.
 */
using System.Linq.Expressions;
using System.Threading;
using System.Text.Json;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

/// <summary>
/// Shared <see cref="IFdmsStateStore"/> implementation built on EF Core. The base class owns all querying,
/// change-tracking saves and counter-reservation orchestration; derived stores supply the atomic
/// compare-and-increment in <see cref="ReserveNextCounterCoreAsync"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Concurrency.</b> Receipt signing must be serialized per device (the <c>previousReceiptHash</c> chain).
/// Every store operation is serialized process-wide by an async semaphore (<see cref="_gate"/>).
/// </para>
/// </remarks>
public abstract class RelationalStateStore : IFdmsStateStore, IAsyncDisposable
{
    /// <summary>
    /// One context is shared by every operation. An EF Core DbContext does not support overlapping
    /// asynchronous operations, which is why each call is funnelled through _gate.
    /// </summary>
    private readonly FiscalDbContext _dbContext;
    private readonly ILogger _logger;
    /// <summary>
    /// When false, DisposeAsync leaves the context alone, and whoever supplied it must dispose it.
    /// </summary>
    private readonly bool _ownsContext;
    /// <summary>
    /// An initial and maximum count of 1 makes this a mutex. It is an instance field, so it orders
    /// only the calls made through this store object.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    protected RelationalStateStore(FiscalDbContext dbContext, ILogger logger, bool ownsContext = true)
    {
        _dbContext = dbContext;
        _logger = logger;
        _ownsContext = ownsContext;
    }

    /// <summary>
    /// Derived stores use the same context inside ReserveNextCounterCoreAsync. That method already
    /// runs while _gate is held, so it must not call any public member of this class: SemaphoreSlim
    /// is not reentrant, and the second wait would never complete.
    /// </summary>
    protected FiscalDbContext DbContext => _dbContext;

    /// <summary>
    /// Called only from ReserveNextCounterAsync, with the gate held, so the implementation needs no
    /// locking of its own against other operations on this instance.
    /// </summary>
    protected abstract Task<CounterReservation> ReserveNextCounterCoreAsync(int deviceId, CancellationToken cancellationToken);

    /// <summary>
    /// Disposes the context only if this store owns it, then the semaphore.
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        if (_ownsContext) await _dbContext.DisposeAsync();
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    #region Serialization helpers

    /// <summary>
    /// WaitAsync sits outside the try on purpose. If cancellation fires while waiting, nothing was
    /// acquired and nothing is released. Once the gate is held, the finally releases it even when
    /// the operation throws.
    /// </summary>
    private async Task<T> SerializedAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await operation().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Same gating as the generic overload, for operations that return no value.
    /// </summary>
    private async Task SerializedAsync(Func<Task> operation, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await operation().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    #endregion

    #region Device state

    /// <summary>
    /// The entity comes back tracked, so a caller can modify it and pass it to
    /// SaveDeviceStateAsync, which then just saves it without re-attaching.
    /// </summary>
    public Task<DeviceState?> GetDeviceStateAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync(() => _dbContext.DeviceStates.FirstOrDefaultAsync(s => s.DeviceId == deviceId, cancellationToken), cancellationToken);

    public Task SaveDeviceStateAsync(DeviceState state, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // A detached instance is handled as an upsert. FindAsync checks tracked entities
            // before querying. A found row gets the incoming values copied onto it; otherwise the
            // instance is inserted.
            if (_dbContext.Entry(state).State == EntityState.Detached)
            {
                var tracked = await _dbContext.DeviceStates.FindAsync(new object[] { state.DeviceId }, cancellationToken);
                if (tracked is not null)
                {
                    _dbContext.Entry(tracked).CurrentValues.SetValues(state);
                }
                else
                {
                    _dbContext.DeviceStates.Add(state);
                }
            }
            // When the state was already tracked, this call alone writes any property changes made
            // to it.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    #endregion

    #region First-run provisioning helpers

    public Task<bool> DeviceExistsAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync(() => _dbContext.DeviceStates.AnyAsync(s => s.DeviceId == deviceId, cancellationToken), cancellationToken);

    /// <summary>
    /// A plain insert with no existence check, so an already-present DeviceId makes the insert
    /// fail. DeviceExistsAsync or the upsert in SaveDeviceStateAsync cover that case.
    /// </summary>
    public Task AddDeviceStateAsync(DeviceState state, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            _dbContext.DeviceStates.Add(state);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    #endregion

    #region Counter reservation

    /// <summary>
    /// Wraps the derived counter step in the gate, so two reservations through this instance cannot
    /// interleave.
    /// </summary>
    public Task<CounterReservation> ReserveNextCounterAsync(int deviceId, CancellationToken cancellationToken = default)
        => SerializedAsync(() => ReserveNextCounterCoreAsync(deviceId, cancellationToken), cancellationToken);

    /// <summary>
    /// Records the global number currently being submitted. GetMaxKnownGlobalNoAsync counts it, so
    /// a number in this state is never treated as free. Throws if the device row does not exist.
    /// </summary>
    public Task SetInFlightAsync(int deviceId, int globalNo, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var state = await _dbContext.DeviceStates.FindAsync(new object[] { deviceId }, cancellationToken)
                        ?? throw new InvalidOperationException($"Device {deviceId} not found.");
            state.LastInFlightGlobalNo = globalNo;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Null here counts as 0 in GetMaxKnownGlobalNoAsync, so clearing removes this number from that
    /// calculation.
    /// </summary>
    public Task ClearInFlightAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var state = await _dbContext.DeviceStates.FindAsync(new object[] { deviceId }, cancellationToken)
                        ?? throw new InvalidOperationException($"Device {deviceId} not found.");
            state.LastInFlightGlobalNo = null;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Returns null both when the device row is absent and when nothing is in flight; callers
    /// cannot tell these apart from the result.
    /// </summary>
    public Task<int?> GetInFlightAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
            (await _dbContext.DeviceStates.AsNoTracking().FirstOrDefaultAsync(s => s.DeviceId == deviceId, cancellationToken))?.LastInFlightGlobalNo, cancellationToken);

    #endregion

    #region Taxes

    public Task SaveTaxesAsync(int deviceId, IReadOnlyList<ApplicableTax> taxes, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // The device's taxes are replaced by the incoming set, but the POS tax code already assigned
            // to a TaxId is carried over so existing mappings are never rewritten.
            var existing = await _dbContext.ApplicableTaxes.Where(t => t.DeviceId == deviceId).ToListAsync(cancellationToken);

            // taxCode (alias PosTaxCode) is the per-device alias of a tax. Taxes without one get the next
            // free code, keyed on TaxId.
            var taken = existing.Where(t => !string.IsNullOrEmpty(t.PosTaxCode))
                                .GroupBy(t => t.TaxId)
                                .ToDictionary(g => g.Key, g => g.First().PosTaxCode!);
            // Case-insensitive, so an existing "a" blocks "A" from being handed out again.
            var usedCodes = new HashSet<string>(taken.Values, StringComparer.OrdinalIgnoreCase);
            // The old rows are deleted and the new rows inserted in the single SaveChangesAsync
            // below, so the replacement is saved together.
            if (existing.Count > 0) _dbContext.ApplicableTaxes.RemoveRange(existing);

            // Ordering by TaxId makes new codes deterministic. For example, with existing {1:"A"}
            // and incoming TaxIds 3, 2, 1: TaxId 1 keeps A, 2 gets B and 3 gets C.
            foreach (var incoming in taxes.OrderBy(t => t.TaxId))
            {
                if (taken.TryGetValue(incoming.TaxId, out var existingAlias))
                {
                    incoming.PosTaxCode = existingAlias;
                }
                else
                {
                    var code = NextFreePosTaxCode(usedCodes);
                    usedCodes.Add(code);
                    // Recording the new code here means a repeated TaxId in the incoming list
                    // reuses that code instead of taking another.
                    taken[incoming.TaxId] = code;
                    incoming.PosTaxCode = code;
                }
                // The caller's own instances are inserted, and their PosTaxCode values are
                // overwritten in place.
                _dbContext.ApplicableTaxes.Add(incoming);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The scan starts from A, so the lowest free code is reused: with {A, C} taken, B is returned.
    /// Indexes 0 to 25 give A to Z. Indexes 26 to 701 give two letters: 'A'+i/26-1 then 'A'+i%26.
    /// So 26 gives AA, 27 gives AB and 701 gives ZZ, for 26 + 676 = 702 codes in total.
    /// </summary>
    private static string NextFreePosTaxCode(IReadOnlySet<string> taken)
    {
        for (var i = 0; i < 26 + 26 * 26; i++)
        {
            var candidate = i < 26
                ? ((char)('A' + i)).ToString()
                : $"{(char)('A' + i / 26 - 1)}{(char)('A' + i % 26)}";
            if (!taken.Contains(candidate)) return candidate;
        }
        throw new InvalidOperationException(
            "Exhausted the POS tax code space. ZIMRA caps taxCode at three characters, so a device " +
            "carrying more than 702 distinct taxes cannot be represented.");
    }

    /// <summary>
    /// Read without tracking, so the returned rows can be handed out without later saves touching
    /// them.
    /// </summary>
    public Task<IReadOnlyList<ApplicableTax>> GetTaxesAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync<IReadOnlyList<ApplicableTax>>(async () => await _dbContext.ApplicableTaxes.AsNoTracking()
                                            .Where(t => t.DeviceId == deviceId).ToListAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// TaxPercent must match exactly as a decimal. For example, if two 15% rows are both open-ended
    /// and effective, the one whose ValidFrom is later wins. Returns null when no row is effective
    /// now.
    /// </summary>
    public Task<int?> ResolveTaxIdAsync(int deviceId, decimal taxPercent, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // Among rates effective at issue time, the one valid from the latest date wins, so a
            // future-dated rate can be staged before its day arrives.
            var now = DateTime.UtcNow;
            // ValidFrom is inclusive and ValidTo is exclusive, so a rate that ends at a given
            // instant is already inactive at that instant.
            var tax = await _dbContext.ApplicableTaxes.AsNoTracking()
                .Where(t => t.DeviceId == deviceId && t.TaxPercent == taxPercent)
                .Where(t => t.ValidFrom <= now)
                .Where(t => t.ValidTo == null || t.ValidTo > now)
                .OrderByDescending(t => t.ValidFrom)
                .FirstOrDefaultAsync(cancellationToken);
            return tax?.TaxId;
        }, cancellationToken);

    #endregion

    #region Fiscal day receipt summaries

    public Task SaveReceiptSummariesAsync(IReadOnlyList<FiscalDayReceiptSummary> summaries, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // Append only.
            foreach (var summary in summaries) _dbContext.FiscalDayReceiptSummaries.Add(summary);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// These rows are tracked, unlike those from GetTaxesAsync.
    /// </summary>
    public Task<IReadOnlyList<FiscalDayReceiptSummary>> GetFiscalDaySummariesAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken)
        => SerializedAsync<IReadOnlyList<FiscalDayReceiptSummary>>(async () => await _dbContext.FiscalDayReceiptSummaries.Where(s => s.DeviceId == deviceId && s.FiscalDayNo == fiscalDayNo).ToListAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Takes the highest global number known from three sources: summaries, reserved offline rows
    /// and the in-flight marker. Any source with no value counts as 0. For example, summaries at
    /// 41, offline at 43 and in-flight at 44 give 44.
    /// </summary>
    public Task<int> GetMaxKnownGlobalNoAsync(int deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // The cast to int? makes MaxAsync return null on an empty set rather than throw, and
            // the ?? turns that null into 0.
            var cloudMax = await _dbContext.FiscalDayReceiptSummaries.Where(s => s.DeviceId == deviceId).MaxAsync(s => (int?)s.ReceiptGlobalNo, cancellationToken) ?? 0;
            var localMax = await _dbContext.OfflineReceipts.Where(r => r.DeviceId == deviceId && r.ReservedGlobalNo != null).MaxAsync(r => r.ReservedGlobalNo, cancellationToken) ?? 0;
            var state = await _dbContext.DeviceStates.AsNoTracking().FirstOrDefaultAsync(s => s.DeviceId == deviceId, cancellationToken);
            var inFlightMax = state?.LastInFlightGlobalNo ?? 0;
            return Math.Max(cloudMax, Math.Max(localMax, inFlightMax));
        }, cancellationToken);

    /// <summary>
    /// Deletes every summary for that device and day. A later SaveReceiptSummariesAsync can then
    /// rebuild the day, since saving only appends.
    /// </summary>
    public Task ClearFiscalDaySummariesAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var existing = await _dbContext.FiscalDayReceiptSummaries.Where(s => s.DeviceId == deviceId && s.FiscalDayNo == fiscalDayNo).ToListAsync(cancellationToken);
            _dbContext.FiscalDayReceiptSummaries.RemoveRange(existing);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    #endregion

    #region Offline receipts

    public Task EnqueueOfflineReceiptAsync(OfflineReceipt receipt, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            _dbContext.OfflineReceipts.Add(receipt);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Skip and take page over the sorted pending set. The row order must stay as below for the
    /// pages to line up across calls.
    /// </summary>
    public Task<IReadOnlyList<OfflineReceipt>> GetPendingOfflineReceiptsAsync(int? deviceId, int skip, int take, CancellationToken cancellationToken)
        => SerializedAsync<IReadOnlyList<OfflineReceipt>>(async () =>
        {
            var query = _dbContext.OfflineReceipts.Where(r => r.Status == OfflineReceiptStatus.Pending);
            if (deviceId.HasValue) query = query.Where(r => r.DeviceId == deviceId.Value);
            // Rows with a reserved counter come first, in counter order; the rest follow by arrival time.
            return await query
                .OrderBy(r => r.ReservedGlobalNo == null)
                .ThenBy(r => r.ReservedGlobalNo)
                .ThenBy(r => r.CreatedAt)
                .Skip(skip)
                .Take(take)
                .ToListAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Unlike SaveDeviceStateAsync, this never inserts. A detached receipt with no matching Id only
    /// flushes whatever other changes the context is already tracking.
    /// </summary>
    public Task SaveOfflineReceiptAsync(OfflineReceipt receipt, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            if (_dbContext.Entry(receipt).State == EntityState.Detached)
            {
                var tracked = await _dbContext.OfflineReceipts.FindAsync(new object[] { receipt.Id }, cancellationToken);
                if (tracked is not null) _dbContext.Entry(tracked).CurrentValues.SetValues(receipt);
            }
            await _dbContext.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Returns false when no row has that Id; nothing is saved in that case.
    /// </summary>
    public Task<bool> RemoveOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var tracked = await _dbContext.OfflineReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, cancellationToken);
            if (tracked is null) return false;
            _dbContext.OfflineReceipts.Remove(tracked);
            await _dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Issues several separate queries, each filtered by the optional device. oldestPending is null
    /// when nothing is pending.
    /// </summary>
    public Task<OfflineQueueStatusData> GetOfflineQueueStatusAsync(int? deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var query = _dbContext.OfflineReceipts.AsQueryable();
            if (deviceId.HasValue) query = query.Where(r => r.DeviceId == deviceId.Value);

            var pendingCount = await query.CountAsync(r => r.Status == OfflineReceiptStatus.Pending, cancellationToken);
            var processingCount = await query.CountAsync(r => r.Status == OfflineReceiptStatus.Processing, cancellationToken);
            var failedCount = await query.CountAsync(r => r.Status == OfflineReceiptStatus.Failed, cancellationToken);
            var completedCount = await query.CountAsync(r => r.Status == OfflineReceiptStatus.Completed, cancellationToken);
            var oldestPending = await query.Where(r => r.Status == OfflineReceiptStatus.Pending).OrderBy(r => r.CreatedAt).Select(r => (DateTime?)r.CreatedAt).FirstOrDefaultAsync(cancellationToken);
            var lastSuccess = await query.Where(r => r.Status == OfflineReceiptStatus.Completed).OrderByDescending(r => r.CompletedAt).Select(r => r.CompletedAt).FirstOrDefaultAsync(cancellationToken);
            return new OfflineQueueStatusData(pendingCount, processingCount, failedCount, completedCount, oldestPending, lastSuccess);
        }, cancellationToken);

    /// <summary>
    /// Includes Failed rows whether or not they are permanent failures. The optional Id narrows the
    /// result to at most that one receipt.
    /// </summary>
    public Task<IReadOnlyList<OfflineReceipt>> GetRetryableOfflineReceiptsAsync(Guid? receiptId, CancellationToken cancellationToken)
        => SerializedAsync<IReadOnlyList<OfflineReceipt>>(async () =>
        {
            var query = _dbContext.OfflineReceipts.Where(r => r.Status == OfflineReceiptStatus.Pending || r.Status == OfflineReceiptStatus.Failed);
            if (receiptId.HasValue) query = query.Where(r => r.Id == receiptId.Value);
            return await query.ToListAsync(cancellationToken);
        }, cancellationToken);

    public Task<OfflineReceipt?> GetOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken)
        => SerializedAsync(() => _dbContext.OfflineReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, cancellationToken), cancellationToken);

    /// <summary>
    /// When several rows share the reserved number, the most recently created one is returned.
    /// </summary>
    public Task<OfflineReceipt?> GetOfflineReceiptByGlobalNoAsync(int deviceId, int receiptGlobalNo, CancellationToken cancellationToken)
        => SerializedAsync(() => _dbContext.OfflineReceipts
            .Where(r => r.DeviceId == deviceId && r.ReservedGlobalNo == receiptGlobalNo)
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken), cancellationToken);

    public Task<OfflineReceipt?> GetOfflineReceiptByInvoiceNoAsync(int deviceId, string invoiceNo, CancellationToken cancellationToken)
    {
        // receiptData is the JSON-serialized request, so the quoted property pair is how an invoice
        // number is matched.
        var invoiceNoMember = "\"invoiceNo\":" + JsonSerializer.Serialize(invoiceNo);
        return SerializedAsync(() => _dbContext.OfflineReceipts
            .Where(r => r.DeviceId == deviceId && r.ReceiptData.Contains(invoiceNoMember))
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken), cancellationToken);
    }

    public Task<IReadOnlyList<OfflineReceipt>> GetOfflineReceiptsByInvoiceNoAsync(int deviceId, string invoiceNo, CancellationToken cancellationToken)
    {
        // Builds the same substring as the single-result lookup, but returns every match, oldest
        // first.
        var invoiceNoMember = "\"invoiceNo\":" + JsonSerializer.Serialize(invoiceNo);
        return SerializedAsync<IReadOnlyList<OfflineReceipt>>(async () => await _dbContext.OfflineReceipts
            .Where(r => r.DeviceId == deviceId && r.ReceiptData.Contains(invoiceNoMember))
            .OrderBy(r => r.CreatedAt)
            .ToListAsync(cancellationToken), cancellationToken);
    }

    public Task<int> ResetStaleProcessingReceiptsAsync(TimeSpan threshold, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // For example, with a 5-minute threshold, a receipt claimed 6 minutes ago is before
            // the cutoff and gets reset. One claimed 4 minutes ago is left alone.
            var cutoff = DateTime.UtcNow.Add(-threshold);
            var stale = await _dbContext.OfflineReceipts
                .Where(r => r.Status == OfflineReceiptStatus.Processing && r.NextRetryAt < cutoff)
                .ToListAsync(cancellationToken);
            foreach (var receipt in stale)
            {
                receipt.Status = OfflineReceiptStatus.Pending;
                // Setting NextRetryAt to now makes the row due at once for
                // GetProcessableOfflineReceiptsAsync. AttemptCount is left unchanged.
                receipt.NextRetryAt = DateTime.UtcNow;
            }
            if (stale.Count > 0) await _dbContext.SaveChangesAsync(cancellationToken);
            return stale.Count;
        }, cancellationToken);

    public Task<(int Transient, int Permanent)> GetFailedReceiptCountsAsync(int? deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var query = _dbContext.OfflineReceipts.Where(r => r.Status == OfflineReceiptStatus.Failed);
            if (deviceId.HasValue) query = query.Where(r => r.DeviceId == deviceId.Value);
            var permanent = await query.CountAsync(r => r.IsPermanentFailure, cancellationToken);
            var total = await query.CountAsync(cancellationToken);
            // Transient is the remainder of the total. For example, 7 failed rows with 2 permanent
            // give (5, 2).
            return (total - permanent, permanent);
        }, cancellationToken);

    public Task<int> ResetTransientFailedReceiptsAsync(int? deviceId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var query = _dbContext.OfflineReceipts
                .Where(r => r.Status == OfflineReceiptStatus.Failed && !r.IsPermanentFailure);
            if (deviceId.HasValue) query = query.Where(r => r.DeviceId == deviceId.Value);
            var failed = await query.ToListAsync(cancellationToken);
            foreach (var receipt in failed)
            {
                receipt.Status = OfflineReceiptStatus.Pending;
                // Resetting AttemptCount gives the receipt a fresh set of attempts.
                receipt.AttemptCount = 0;
                receipt.NextRetryAt = DateTime.UtcNow;
                // For a Failed row, CompletedAt is the timestamp that
                // CleanupExpiredFailedReceiptsAsync compares against, so clearing it keeps a
                // requeued row from carrying that age.
                receipt.CompletedAt = null;
            }
            if (failed.Count > 0) await _dbContext.SaveChangesAsync(cancellationToken);
            return failed.Count;
        }, cancellationToken);

    public Task<int> CleanupExpiredFailedReceiptsAsync(TimeSpan retention, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            var cutoff = DateTime.UtcNow.Add(-retention);
            // Deletes transient and permanent failures alike. A row whose CompletedAt is null
            // never satisfies the comparison, so it is kept.
            var expired = await _dbContext.OfflineReceipts
                .Where(r => r.Status == OfflineReceiptStatus.Failed && r.CompletedAt < cutoff)
                .ToListAsync(cancellationToken);
            if (expired.Count > 0)
            {
                _dbContext.OfflineReceipts.RemoveRange(expired);
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            return expired.Count;
        }, cancellationToken);

    /// <summary>
    /// Uses the same row order as the paged query, limited to rows whose NextRetryAt has passed.
    /// Selecting a row does not change its status; TryClaimOfflineReceiptAsync does.
    /// </summary>
    public Task<IReadOnlyList<OfflineReceipt>> GetProcessableOfflineReceiptsAsync(int batchSize, CancellationToken cancellationToken)
        => SerializedAsync<IReadOnlyList<OfflineReceipt>>(async () => await _dbContext.OfflineReceipts
            .Where(r => r.Status == OfflineReceiptStatus.Pending && r.NextRetryAt <= DateTime.UtcNow)
            .OrderBy(r => r.ReservedGlobalNo == null)
            .ThenBy(r => r.ReservedGlobalNo)
            .ThenBy(r => r.CreatedAt)
            .Take(batchSize)
            .ToListAsync(cancellationToken), cancellationToken);

    public Task<bool> TryClaimOfflineReceiptAsync(Guid receiptId, CancellationToken cancellationToken)
        => SerializedAsync(async () =>
        {
            // Status-gated update: only claims while still Pending, so a receipt already moved on is left alone.
            var receipt = await _dbContext.OfflineReceipts
                .FirstOrDefaultAsync(r => r.Id == receiptId && r.Status == OfflineReceiptStatus.Pending, cancellationToken);
            // False when the Id is unknown or the row is no longer Pending. Through the gate, two
            // claims on this instance for the same receipt cannot both return true.
            if (receipt is null) return false;
            receipt.Status = OfflineReceiptStatus.Processing;
            // While Processing, NextRetryAt holds the claim time, which the stale reset measures against.
            receipt.NextRetryAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    /// <summary>
    /// The cutoff is inclusive: a row created exactly at the cutoff is counted.
    /// </summary>
    public Task<int> CountPendingReceiptsBeforeAsync(DateTime cutoff, CancellationToken cancellationToken)
        => SerializedAsync(() => _dbContext.OfflineReceipts
            .Where(r => r.Status == OfflineReceiptStatus.Pending && r.CreatedAt <= cutoff)
            .CountAsync(cancellationToken), cancellationToken);

    #endregion
}
