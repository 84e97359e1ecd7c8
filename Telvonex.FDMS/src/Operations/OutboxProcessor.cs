/*
 * Drains a store-backed outbox of signed offline receipts to the fiscal gateway and records each
 * outcome on the receipt row. A batch is read from the store, and receipts are sent in the order
 * returned. After the first failure for a device, that device's later receipts in the same batch
 * are skipped. Each receipt goes through these steps: device-state checks, date-order check,
 * atomic claim, then submission. It then ends Completed, Pending with a backoff time, or
 * permanently Failed. The optional event handler and the static readers turn stored rows and the
 * saved gateway response into OutboxEntry values.
 */
using System.Text.Json;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Exceptions;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Processes the transmission outbox: signed offline receipts are submitted
/// one device at a time, with retries on transient failures and a terminal
/// state for receipts that can never be accepted.
/// </summary>
/// <param name="stateStore">The backing state store.</param>
/// <param name="clientResolver">
/// Resolves an <see cref="IZimraFiscalGatewayClient"/> for the given device
/// id. Resolution happens per <b>claimed</b> item.
/// </param>
/// <param name="logger">Logger.</param>
/// <param name="eventHandler">
/// Optional outcome hook. When supplied, <see cref="IOutboxEventHandler.OnSubmittedAsync"/>
/// is invoked after every successful submission and
/// <see cref="IOutboxEventHandler.OnPermanentFailureAsync"/> after a
/// terminal failure. Exceptions thrown by the handler are swallowed and
/// logged — a handler bug must never rewind or fail an already-durable
/// submission.
/// </param>
internal sealed class OutboxProcessor(
    IFdmsStateStore stateStore,
    Func<int, IZimraFiscalGatewayClient> clientResolver,
    ILogger<OutboxProcessor> logger,
    IOutboxEventHandler? eventHandler = null) : IOutboxProcessor
{
    /// <summary>
    /// Attempt ceiling: ScheduleRetryAsync turns the receipt permanent once AttemptCount reaches
    /// this, so the fifth failed attempt is terminal.
    /// </summary>
    private const int MaxRetries = 5;
    /// <summary>
    /// Upper bound on receipts read by ProcessAllAsync in one call; anything beyond waits for the
    /// next call.
    /// </summary>
    private const int MaxBatchSize = 100;

    /// <summary>
    /// Backoff cadence indexed by the number of failed attempts minus one.
    /// </summary>
    internal static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(4)
    ];

    /// <summary>
    /// Same pipeline as ProcessAllAsync, limited to one receipt read from the store.
    /// </summary>
    public async Task<Result<OutboxProcessResult>> ProcessNextAsync(CancellationToken ct = default)
    {
        return await ProcessBatchAsync(1, ct);
    }

    public async Task<Result<OutboxProcessResult>> ProcessAllAsync(CancellationToken ct = default)
    {
        return await ProcessBatchAsync(MaxBatchSize, ct);
    }

    public async Task<OutboxStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var status = await stateStore.GetOfflineQueueStatusAsync(null, ct);
        return new OutboxStatus(status.PendingCount, status.FailedCount, status.CompletedCount, status.LastSuccessAt);
    }

    /// <summary>
    /// Only rows the store returns as retryable are seen here; of those, just the permanently
    /// failed ones are kept.
    /// </summary>
    public async Task<IReadOnlyList<OutboxEntry>> GetFailedAsync(CancellationToken ct = default)
    {
        var receipts = await stateStore.GetRetryableOfflineReceiptsAsync(null, ct);
        return receipts
            .Where(r => r.Status == OfflineReceiptStatus.Failed && r.IsPermanentFailure)
            .Select(ToOutboxEntry)
            .ToList();
    }

    /// <summary>
    /// Exceptions from the store, or rethrown from ProcessSingleAsync (including cancellation), end
    /// in a Failure result rather than propagating.
    /// </summary>
    private async Task<Result<OutboxProcessResult>> ProcessBatchAsync(int batchSize, CancellationToken ct)
    {
        try
        {
            var pending = await stateStore.GetProcessableOfflineReceiptsAsync(batchSize, ct);

            // An empty read returns an all-zero result without touching any device state.
            if (pending.Count == 0)
            {
                return Result<OutboxProcessResult>.Success(new OutboxProcessResult(0, 0, 0));
            }

            var succeeded = 0;
            var failed = 0;
            // Devices that failed earlier in this batch; their remaining receipts are skipped so a
            // later receipt is not sent while an earlier one for the same device is still unsent.
            var blockedDevices = new HashSet<int>();

            foreach (var receipt in pending)
            {
                // Unsigned rows count in neither succeeded nor failed and do not block their
                // device.
                if (!receipt.IsSigned)
                {
                    logger.LogDebug(
                        "Outbox entry {ReceiptId} is not signed yet; leaving it for the offline queue processor",
                        receipt.Id);
                    continue;
                }

                if (blockedDevices.Contains(receipt.DeviceId))
                {
                    continue;
                }

                if (await ProcessSingleAsync(receipt, ct))
                {
                    succeeded++;
                }
                else
                {
                    // Any false from ProcessSingleAsync counts here, including a pause or a claim
                    // lost to another worker, not only real gateway errors.
                    failed++;
                    blockedDevices.Add(receipt.DeviceId);
                }
            }

            // Total is everything read, so it can exceed succeeded plus failed: three rows with
            // one unsigned, one sent and one failed give (3, 1, 1).
            return Result<OutboxProcessResult>.Success(new OutboxProcessResult(
                pending.Count, succeeded, failed));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error processing outbox batch");
            return Result<OutboxProcessResult>.Failure(
                Error.Unexpected("Failed to process outbox batch", ex));
        }
    }

    /// <returns>True if the receipt was submitted; false on any failure (transient or permanent).</returns>
    private async Task<bool> ProcessSingleAsync(OfflineReceipt offlineReceipt, CancellationToken ct)
    {
        try
        {
            // Re-read the device state at processing time: the device's fiscal day
            // can change between signing and submission.
            var deviceState = await stateStore.GetDeviceStateAsync(offlineReceipt.DeviceId, ct);

            // A pause changes nothing on the receipt, so it stays as it was for a later run; the
            // device is still blocked for the rest of this batch.
            if (ZimraResponse.ShouldPauseSubmission(deviceState?.FiscalDayStatus))
            {
                logger.LogDebug(
                    "Pausing outbox submission for device {DeviceId}: fiscal day status {Status}",
                    offlineReceipt.DeviceId,
                    deviceState?.FiscalDayStatus);
                return false;
            }

            // A receipt from a day the device has already left can never be sent, so it goes
            // straight to the terminal state.
            if (ZimraResponse.BelongsToClosedFiscalDay(offlineReceipt.FiscalDayNo, deviceState?.CurrentFiscalDayNo))
            {
                await MarkPermanentFailureAsync(
                    offlineReceipt,
                    ZimraResponse.StrandedByDayRolloverMessage(offlineReceipt.FiscalDayNo, deviceState?.CurrentFiscalDayNo),
                    ct);
                return false;
            }

            // Malformed JSON throws JsonException, which the general catch below treats as
            // transient; only JSON that deserializes to null is failed permanently here.
            var receiptDto = JsonSerializer.Deserialize<Receipt>(offlineReceipt.ReceiptData);

            if (receiptDto == null)
            {
                await MarkPermanentFailureAsync(offlineReceipt, "Invalid receipt JSON data", ct);
                return false;
            }

            // ProcessBatchAsync filters unsigned rows first, so this only matters for other
            // callers; returning false leaves the row unchanged.
            if (!offlineReceipt.IsSigned)
            {
                logger.LogDebug(
                    "Outbox entry {ReceiptId} is not signed yet; leaving it for the offline queue processor",
                    offlineReceipt.Id);
                return false;
            }

            // A receipt dated earlier than the last submitted one would be rejected
            // as RCPT030 and block the fiscal day close, so it is failed here
            // instead of being sent.
            if (deviceState?.LastSubmittedReceiptDate is { } lastDate
                && receiptDto.ReceiptDate < lastDate)
            {
                // For example, with a last submitted date of 10:00 and a receipt dated 09:59, the
                // receipt fails permanently. An equal time passes.
                await MarkPermanentFailureAsync(
                    offlineReceipt,
                    $"Receipt date {receiptDto.ReceiptDate:yyyy-MM-dd HH:mm:ss} is earlier than the last receipt " +
                        $"submitted for device {offlineReceipt.DeviceId} ({lastDate:yyyy-MM-dd HH:mm:ss}). " +
                        "Submitting it would be rejected as RCPT030 (Red) and block the fiscal day close.",
                    ct);
                return false;
            }

            // Atomic claim: only one worker proceeds if two hold the same row.
            if (!await stateStore.TryClaimOfflineReceiptAsync(offlineReceipt.Id, ct))
            {
                logger.LogDebug(
                    "Outbox entry {ReceiptId} was already claimed by another processor; skipping",
                    offlineReceipt.Id);
                return false;
            }

            // The client is resolved only after a successful claim, so rows taken by another
            // worker never build a client.
            var client = clientResolver(offlineReceipt.DeviceId);

            try
            {
                var request = new SubmitReceiptRequest
                {
                    DeviceId = offlineReceipt.DeviceId,
                    Receipt = receiptDto
                };

                // Gateway exceptions other than the duplicate case below leave this try and reach
                // the outer catches, which pick permanent failure or retry.
                var response = await client.SubmitReceiptAsync(request, ct);
                LogSubmissionValidation(offlineReceipt, response);
                // A null response leaves SubmissionResult as it was, so the receipt id read later
                // comes from whatever was stored before, or is null.
                if (response != null)
                {
                    offlineReceipt.SubmissionResult =
                        JsonSerializer.Serialize(response);
                }
            }
            catch (ZimraApiException ex) when (ZimraResponse.IsAlreadySubmittedDuplicate(ex))
            {
                // The duplicate is treated as success and falls through to completion without
                // storing a response.
                logger.LogWarning(
                    "Outbox entry {ReceiptId} already submitted (idempotent duplicate)",
                    offlineReceipt.Id);
            }

            offlineReceipt.Status = OfflineReceiptStatus.Completed;
            offlineReceipt.CompletedAt = DateTime.UtcNow;

            // The row is saved as Completed before the device date and the handler, so a later
            // error there cannot undo the completion.
            await stateStore.SaveOfflineReceiptAsync(offlineReceipt, ct);

            // The last-submitted date only moves forward. With it at 10:00, a receipt at 11:00
            // sets it to 11:00, while an equal time leaves it. A null device state skips this.
            if (deviceState is not null
                && (deviceState.LastSubmittedReceiptDate is null
                    || (receiptDto.ReceiptDate > deviceState.LastSubmittedReceiptDate.Value)))
            {
                deviceState.LastSubmittedReceiptDate = receiptDto.ReceiptDate;
                await stateStore.SaveDeviceStateAsync(deviceState, ct);
            }

            var entry = ToOutboxEntry(offlineReceipt);
            if (eventHandler is not null)
            {
                // Handler errors are logged only; the method still reports success.
                try { await eventHandler.OnSubmittedAsync(entry, ct); }
                catch (Exception ex)
                {
                    logger.LogError(ex, "OnSubmittedAsync handler threw");
                }
            }

            return true;
        }
        catch (ZimraApiException apiEx) when (!apiEx.IsRetryable())
        {
            await MarkPermanentFailureAsync(offlineReceipt, apiEx.Message, ct);
            return false;
        }
        catch (ZimraApiException transientEx)
        {
            await ScheduleRetryAsync(offlineReceipt, transientEx.Message, ct);
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failures after the claim land here too, putting the claimed row back to Pending with
            // a backoff.
            await ScheduleRetryAsync(offlineReceipt, ex.Message, ct);
            return false;
        }
    }

    /// <summary>
    /// Surfaces per-receipt validation feedback from ZIMRA. A successful
    /// submission response can carry validation errors; a Red-graded receipt
    /// blocks the fiscal-day close until corrected.
    /// </summary>
    private void LogSubmissionValidation(OfflineReceipt offlineReceipt, SubmitReceiptResponse? response)
    {
        var errors = response?.ValidationErrors;
        if (errors is not { Count: > 0 })
        {
            return;
        }

        // Each issue is rendered as code/color and joined with commas for one log line.
        var codes = string.Join(", ", errors.Select(e =>
            $"{e.ValidationErrorCode}/{e.ValidationErrorColor}"));

        // Any single Red entry, in any letter case, makes the whole submission logged as an error
        // instead of a warning.
        if (errors.Any(e => string.Equals(e.ValidationErrorColor, "Red", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogError(
                "Outbox entry {ReceiptId} for device {DeviceId} was accepted by ZIMRA but stored INVALID: {Codes}. " +
                "It will block the fiscal-day close until corrected.",
                offlineReceipt.Id, offlineReceipt.DeviceId, codes);
            return;
        }

        logger.LogWarning(
            "Outbox entry {ReceiptId} for device {DeviceId} submitted with validation warnings: {Codes}",
            offlineReceipt.Id, offlineReceipt.DeviceId, codes);
    }

    private async Task ScheduleRetryAsync(OfflineReceipt receipt, string error, CancellationToken ct)
    {
        // The count rises before the ceiling check: a row at 4 attempts becomes 5 and turns
        // permanent instead of being rescheduled.
        receipt.AttemptCount++;
        receipt.LastError = error;

        if (receipt.AttemptCount >= MaxRetries)
        {
            await MarkPermanentFailureAsync(receipt, error, ct);
            return;
        }

        // Attempt 1 maps to index 0 (1 minute) and attempt 2 to index 1 (5 minutes); Math.Min
        // keeps the index inside the array.
        var delayIndex = Math.Min(receipt.AttemptCount - 1, RetryDelays.Length - 1);
        // Pending plus NextRetryAt is what keeps the row in the queue for a later pass.
        receipt.Status = OfflineReceiptStatus.Pending;
        receipt.NextRetryAt = DateTime.UtcNow.Add(RetryDelays[delayIndex]);

        await stateStore.SaveOfflineReceiptAsync(receipt, ct);
    }

    private async Task MarkPermanentFailureAsync(OfflineReceipt receipt, string reason, CancellationToken ct)
    {
        // CompletedAt is stamped on failure too, recording when the row reached a terminal state.
        receipt.Status = OfflineReceiptStatus.Failed;
        receipt.IsPermanentFailure = true;
        receipt.LastError = reason;
        receipt.CompletedAt = DateTime.UtcNow;

        // If this save throws, the handler is not called and the exception goes to the caller.
        await stateStore.SaveOfflineReceiptAsync(receipt, ct);

        logger.LogWarning(
            "Outbox entry {ReceiptId} permanently failed: {Reason}",
            receipt.Id, reason);

        if (eventHandler is not null)
        {
            try
            {
                var entry = ToOutboxEntry(receipt);
                await eventHandler.OnPermanentFailureAsync(entry, reason, ct);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnPermanentFailureAsync handler threw");
            }
        }
    }

    /// <summary>
    /// A Failed row without IsPermanentFailure is still shown as Pending, matching rows awaiting
    /// retry.
    /// </summary>
    private static OutboxEntry ToOutboxEntry(OfflineReceipt r) => new(
        Id: r.Id.ToString(),
        DeviceId: r.DeviceId,
        ReceiptJson: r.ReceiptData,
        RetryCount: r.AttemptCount,
        NextRetryAt: r.NextRetryAt,
        FailureReason: r.LastError,
        Status: r.Status switch
        {
            OfflineReceiptStatus.Completed => OutboxEntryStatus.Submitted,
            OfflineReceiptStatus.Failed when r.IsPermanentFailure => OutboxEntryStatus.Failed,
            _ => OutboxEntryStatus.Pending,
        },
        ReceiptId: ReadAssignedReceiptId(r),
        ReceiptGlobalNo: r.ReservedGlobalNo,
        FiscalDayNo: r.FiscalDayNo);

    /// <summary>
    /// Surfaces the per-line validation issues ZIMRA attached to the stored
    /// <c>SubmissionResult</c> as <see cref="ReceiptValidationIssue"/>s.
    /// Empty when nothing was stored or no issues present.
    /// </summary>
    internal static IReadOnlyList<ReceiptValidationIssue> ReadValidationIssues(OfflineReceipt r)
    {
        // Whitespace-only or missing results give an empty list without parsing.
        if (string.IsNullOrWhiteSpace(r.SubmissionResult))
        {
            return [];
        }

        try
        {
            using var doc = JsonDocument.Parse(r.SubmissionResult);
            // A non-object root, a missing key or a non-array value all give an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("validationErrors", out var errors)
                || errors.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // Non-object array items are dropped; missing code or color fields become empty
            // strings.
            return errors.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Object)
                .Select(e => new ReceiptValidationIssue(
                    Code: ReadStringProperty(e, "validationErrorCode"),
                    Color: ReadStringProperty(e, "validationErrorColor")))
                .ToList();
        }
        catch (JsonException)
        {
            // Only JSON parse errors are absorbed; other exceptions reach the caller.
            return [];
        }
    }

    /// <summary>Best-effort parse of the stored ZIMRA response for the assigned receiptId.</summary>
    internal static long? ReadAssignedReceiptId(OfflineReceipt r)
    {
        // No stored response means no assigned id, as for duplicates and null responses.
        if (string.IsNullOrWhiteSpace(r.SubmissionResult))
        {
            return null;
        }

        try
        {
            // The stored text was written by JsonSerializer.Serialize in ProcessSingleAsync, so it
            // is read back with the same serializer.
            var response = JsonSerializer.Deserialize<SubmitReceiptResponse>(r.SubmissionResult);
            return response?.ReceiptId;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing, null or non-string property yields an empty string rather than null, so callers
    /// need no null checks.
    /// </summary>
    internal static string ReadStringProperty(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? string.Empty
            : string.Empty;
}
