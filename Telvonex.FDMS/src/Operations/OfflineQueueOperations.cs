/*
 * Writes receipts into an offline queue kept by the state store and reads queue state back. There
 * are two enqueue paths. One builds an unsigned receipt from a builder callback. The other stores
 * an already fiscalized receipt with its reserved counters and a signed flag. Both insert a
 * Pending row due for retry at once and then ask the store for its queue position. The remaining
 * methods pass through to the store for status, paging, retry resets, removal and lookups. Lookups
 * by invoice number or global number classify Completed rows by the validation issues that
 * OutboxProcessor reads from them.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Telvonex.FDMS.Builders;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Internal implementation of <see cref="IOfflineQueueOperations"/>.
/// </summary>
internal sealed class OfflineQueueOperations : IOfflineQueueOperations
{
    private readonly IFdmsStateStore _stateStore;
    private readonly ILogger<OfflineQueueOperations> _logger;

    /// <summary>
    /// Creates a new instance of <see cref="OfflineQueueOperations"/>.
    /// </summary>
    public OfflineQueueOperations(
        IFdmsStateStore stateStore,
        ILogger<OfflineQueueOperations> logger)
    {
        _stateStore = stateStore;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<EnqueueResult>> EnqueueAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var builder = new ReceiptBuilder();
            // The callback runs synchronously. Any exception from it, from Build, or from a null
            // callback is caught below and becomes an Unexpected error.
            configure(builder);

            // Both Build arguments are zero on this path, and no ReservedCounter, ReservedGlobalNo
            // or FiscalDayNo is set, unlike in EnqueueFiscalizedAsync.
            var receiptData = builder.Build(0, 0);
            var receiptJson = JsonSerializer.Serialize(receiptData);

            var offlineReceipt = new OfflineReceipt
            {
                Id = Guid.NewGuid(),
                DeviceId = deviceId,
                ReceiptData = receiptJson,
                Status = OfflineReceiptStatus.Pending,
                AttemptCount = 0,
                CreatedAt = DateTime.UtcNow,
                NextRetryAt = DateTime.UtcNow // Process immediately
            };

            await _stateStore.EnqueueOfflineReceiptAsync(offlineReceipt, cancellationToken);

            // The position is computed only after the insert, using the new row's CreatedAt as the
            // cutoff.
            var position = await _stateStore.CountPendingReceiptsBeforeAsync(
                offlineReceipt.CreatedAt, cancellationToken);

            _logger.LogInformation(
                "Receipt enqueued for device {DeviceId} with ID {ReceiptId}",
                deviceId,
                offlineReceipt.Id);

            return Result<EnqueueResult>.Success(new EnqueueResult
            {
                ReceiptId = offlineReceipt.Id,
                QueuePosition = position
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue receipt for device {DeviceId}", deviceId);
            return Error.Unexpected($"Failed to enqueue receipt: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public async Task<Result<EnqueueResult>> EnqueueFiscalizedAsync(
        int deviceId,
        Contracts.Models.Dtos.Receipt receipt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            int? fiscalDayNo = null;
            
            // A missing signature object, a null signature or an empty signature all fail
            // validation here. They return before the store is touched.
            if (receipt.ReceiptDeviceSignature?.Signature == null || receipt.ReceiptDeviceSignature.Signature.Length == 0)
            {
                return Result<EnqueueResult>.Failure(
                    Error.Validation("NOT_FISCALIZED", "Receipt has not been fiscalized (no device signature)"));
            }

            var deviceState = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
            // When the device has no stored state, the fiscal day stays null.
            fiscalDayNo = deviceState?.CurrentFiscalDayNo;
            

            var offlineReceipt = new OfflineReceipt
            {
                Id = Guid.NewGuid(),
                DeviceId = deviceId,
                ReceiptData = System.Text.Json.JsonSerializer.Serialize(receipt),
                Status = OfflineReceiptStatus.Pending,
                AttemptCount = 0,
                CreatedAt = DateTime.UtcNow,
                NextRetryAt = DateTime.UtcNow,
                ReservedCounter = receipt.ReceiptCounter,
                ReservedGlobalNo = receipt.ReceiptGlobalNo,
                FiscalDayNo = fiscalDayNo > 0 ? fiscalDayNo : null,
                IsSigned = true
            };

            await _stateStore.EnqueueOfflineReceiptAsync(offlineReceipt, cancellationToken);

            var position = await _stateStore.CountPendingReceiptsBeforeAsync(
                offlineReceipt.CreatedAt, cancellationToken);

            _logger.LogInformation(
                "Fiscalized receipt enqueued for device {DeviceId} with ID {ReceiptId}",
                deviceId,
                offlineReceipt.Id);

            return Result<EnqueueResult>.Success(new EnqueueResult
            {
                ReceiptId = offlineReceipt.Id,
                QueuePosition = position
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue fiscalized receipt for device {DeviceId}", deviceId);
            return Error.Unexpected($"Failed to enqueue fiscalized receipt: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public async Task<QueueStatus> GetStatusAsync(
        int? deviceId = null,
        CancellationToken cancellationToken = default)
    {
        // There is no try/catch here, so store exceptions reach the caller. A null deviceId is
        // passed through unchanged to the store.
        var status = await _stateStore.GetOfflineQueueStatusAsync(deviceId, cancellationToken);

        return new QueueStatus
        {
            PendingCount = status.PendingCount,
            ProcessingCount = status.ProcessingCount,
            FailedCount = status.FailedCount,
            CompletedCount = status.CompletedCount,
            OldestPendingAt = status.OldestPendingAt,
            LastSuccessAt = status.LastSuccessAt
        };
    }

    /// <inheritdoc />
    public async Task<List<OfflineReceipt>> GetPendingAsync(
        int? deviceId = null,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        var receipts = await _stateStore.GetPendingOfflineReceiptsAsync(
            deviceId, skip, take, cancellationToken);

        // The store's sequence is copied into a new list, so callers get a list they can change.
        return receipts.ToList();
    }

    /// <inheritdoc />
    public async Task<int> RetryAsync(
        Guid? receiptId = null,
        CancellationToken cancellationToken = default)
    {
        // Every receipt the store reports as retryable is reset to Pending with an immediate retry
        // time. It is saved one at a time, so a failure partway leaves earlier receipts already
        // reset.
        // Permanently failed rows stay gate-blocked (IFdmsStateStore contract); the store query still returns them.
        var receipts = (await _stateStore.GetRetryableOfflineReceiptsAsync(receiptId, cancellationToken))
            .Where(r => !r.IsPermanentFailure).ToList();
        
        foreach (var receipt in receipts)
        {
            receipt.Status = OfflineReceiptStatus.Pending;
            receipt.NextRetryAt = DateTime.UtcNow;
            await _stateStore.SaveOfflineReceiptAsync(receipt, cancellationToken);
        }

        _logger.LogInformation("Queued {Count} receipts for retry", receipts.Count);
        // The count is taken after the permanent-failure filter, so it is zero when nothing
        // eligible was found.
        return receipts.Count;
    }

    /// <inheritdoc />
    public async Task<bool> RemoveAsync(
        Guid receiptId,
        CancellationToken cancellationToken = default)
    {
        // A false result is returned as is, and nothing is logged for an id that was not removed.
        var removed = await _stateStore.RemoveOfflineReceiptAsync(receiptId, cancellationToken);
        
        if (removed)
        {
            _logger.LogInformation("Removed receipt {ReceiptId} from queue", receiptId);
        }

        return removed;
    }

    /// <inheritdoc />
    public async Task<SignedReceiptRecord?> FindByInvoiceNoAsync(
        int deviceId,
        string invoiceNo,
        CancellationToken cancellationToken = default)
    {
        // Null or blank invoice numbers return null without querying the store.
        if (string.IsNullOrWhiteSpace(invoiceNo))
            return null;

        var candidates = await _stateStore.GetOfflineReceiptsByInvoiceNoAsync(deviceId, invoiceNo, cancellationToken);
        // Candidates are ranked by acceptance and then by oldest CreatedAt. For example, a clean
        // Completed row (rank 0) created later wins over an in-flight row (rank 1) created
        // earlier. Two rows of the same rank resolve to the older one.
        var best = candidates
            .OrderBy(AcceptanceRank)
            .ThenBy(c => c.CreatedAt)
            .FirstOrDefault();
        return best is null ? null : new SignedReceiptRecord(
            best.Id, best.ReservedGlobalNo, best.ReservedCounter, best.ReceiptData, best.CreatedAt);
    }

    /// <summary>
    /// Acceptance preference for re-sign-on-retry: a completed receipt without blocking
    /// validation issues outranks one still in-flight, which outranks a completed receipt
    /// with blocking issues or a permanently failed one.
    /// </summary>
    private static int AcceptanceRank(OfflineReceipt receipt) => receipt.Status switch
    {
        OfflineReceiptStatus.Completed =>
            OutboxProcessor.ReadValidationIssues(receipt).Any(i => i.IsBlocking) ? 2 : 0,
        OfflineReceiptStatus.Failed when receipt.IsPermanentFailure => 2,
        _ => 1
    };

    /// <inheritdoc />
    public async Task<ReceiptDeliveryStatus?> GetDeliveryStatusAsync(
        int deviceId,
        int receiptGlobalNo,
        CancellationToken cancellationToken = default)
    {
        var receipt = await _stateStore.GetOfflineReceiptByGlobalNoAsync(deviceId, receiptGlobalNo, cancellationToken);
        if (receipt is null)
            return null;

        // Validation issues are read only for Completed rows; every other status gets an empty
        // collection.
        var issues = receipt.Status == OfflineReceiptStatus.Completed
            ? OutboxProcessor.ReadValidationIssues(receipt)
            : [];

        // The blocking-issue arm must stay above the plain Completed arm, or invalid receipts
        // would be reported as Submitted. A Failed row that is not a permanent failure falls
        // through to Pending.
        var state = receipt.Status switch
        {
            OfflineReceiptStatus.Completed when issues.Any(i => i.IsBlocking) => ReceiptDeliveryState.StoredInvalid,
            OfflineReceiptStatus.Completed => ReceiptDeliveryState.Submitted,
            OfflineReceiptStatus.Failed when receipt.IsPermanentFailure => ReceiptDeliveryState.Rejected,
            _ => ReceiptDeliveryState.Pending
        };

        // An assigned receipt id is read only for Completed rows. LastError is passed through for
        // every state.
        return new ReceiptDeliveryStatus
        {
            QueueId = receipt.Id,
            ZimraReceiptId = receipt.Status == OfflineReceiptStatus.Completed
                ? OutboxProcessor.ReadAssignedReceiptId(receipt)
                : null,
            State = state,
            LastError = receipt.LastError,
            ValidationIssues = issues
        };
    }
}
