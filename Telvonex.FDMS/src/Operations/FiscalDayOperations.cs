using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Extensions;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using Telvonex.FDMS.Diagnostics;
using Telvonex.FDMS.Services;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Implementation of fiscal day operations.
/// </summary>
internal sealed class FiscalDayOperations : IFiscalDayOperations
{
    private readonly ICounterManager _counterManager;
    private readonly ISignatureService _signatureService;
    private readonly IFiscalCounterAccumulator _fiscalCounterAccumulator;
    private readonly Func<int, IZimraFiscalGatewayClient> _clientResolver;
    private readonly Func<int, System.Security.Cryptography.X509Certificates.X509Certificate2> _certificateResolver;
    private readonly ILogger<FiscalDayOperations> _logger;
    private readonly IFdmsStateStore? _stateStore;
    private readonly IOutboxProcessor? _outboxProcessor;
    private readonly CloseDayPollingOptions? _pollingOptions;
    private readonly Func<TimeSpan, CancellationToken, Task>? _pollDelay;

    public FiscalDayOperations(
        ICounterManager counterManager,
        ISignatureService signatureService,
        IFiscalCounterAccumulator fiscalCounterAccumulator,
        Func<int, IZimraFiscalGatewayClient> clientResolver,
        Func<int, System.Security.Cryptography.X509Certificates.X509Certificate2> certificateResolver,
        ILogger<FiscalDayOperations> logger,
        IFdmsStateStore? stateStore = null,
        IOutboxProcessor? outboxProcessor = null,
        CloseDayPollingOptions? pollingOptions = null,
        Func<TimeSpan, CancellationToken, Task>? pollDelay = null)
    {
        _counterManager = counterManager;
        _signatureService = signatureService;
        _fiscalCounterAccumulator = fiscalCounterAccumulator;
        _clientResolver = clientResolver;
        _certificateResolver = certificateResolver;
        _logger = logger;
        _stateStore = stateStore;
        _outboxProcessor = outboxProcessor;
        _pollingOptions = pollingOptions;
        _pollDelay = pollDelay;
    }
    /// <inheritdoc />
    public async Task<Result<FiscalDayOpened>> OpenAsync(int deviceId, CancellationToken cancellationToken = default)
        => await OpenAsync(deviceId, CatTimeZone.Now, cancellationToken);

    /// <inheritdoc />
    public async Task<Result<FiscalDayOpened>> OpenAsync(int deviceId, DateTime openDateTime, CancellationToken cancellationToken = default)
    {
        using var activity = FdmsActivitySource.Source.StartActivity("fdms.fiscal_day.open", ActivityKind.Internal);
        try
        {
            activity?.SetTag("fdms.device_id", deviceId);
            _logger.LogInformation("Opening fiscal day for device {DeviceId}", deviceId);
            var client = _clientResolver(deviceId);

            var status = await client.GetStatusAsync(deviceId, cancellationToken);
            // The next day number is derived from ZIMRA rather than local state. If the server
            // reports no previous day, day 1 is opened.
            int fiscalDayNo = (status.LastFiscalDayNo ?? 0) + 1;

            var request = new OpenDayRequest
            {
                DeviceId = deviceId,
                FiscalDayOpened = openDateTime,
                FiscalDayNo = fiscalDayNo
            };

            var response = await client.OpenDayAsync(request, cancellationToken);
            
            // Initialize counter state and reset for new day
            await _counterManager.InitializeDeviceAsync(deviceId, cancellationToken);
            // Receipt numbering continues from ZIMRA's last global number. The new day number is
            // taken from the response, not from the requested one.
            var resetResult = await _counterManager.ResetForNewDayAsync(
                deviceId,
                response.FiscalDayNo,
                status.LastReceiptGlobalNo,
                cancellationToken);
            // A failed reset does not fail the open, because the day is already open on ZIMRA and
            // returning an error would not undo that. It is logged as a warning instead.
            if (resetResult.IsFailure)
            {
                _logger.LogWarning("Fiscal day opened but counter reset failed for device {DeviceId}: {Errors}",
                    deviceId, string.Join(", ", resetResult.Errors.Select(e => e.Message)));
            }

            activity?.SetTag("fdms.fiscal_day_no", response.FiscalDayNo);
            Log.FiscalDayOpened(_logger, response.FiscalDayNo, deviceId);

            return new FiscalDayOpened(response.FiscalDayNo, openDateTime);
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Failed to open fiscal day for device {DeviceId}", deviceId);
            return Error.Api("OPEN_DAY_FAILED", $"Failed to open fiscal day: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<FiscalDayClosed>> CloseAsync(int deviceId, CancellationToken cancellationToken = default)
        => await CloseAsync(deviceId, CatTimeZone.Now, cancellationToken);

    /// <inheritdoc />
    public async Task<Result<FiscalDayClosed>> CloseAsync(int deviceId, DateTime closeDateTime, CancellationToken cancellationToken = default)
    {
        using var activity = FdmsActivitySource.Source.StartActivity("fdms.fiscal_day.close", ActivityKind.Internal);
        try
        {
            activity?.SetTag("fdms.device_id", deviceId);
            _logger.LogInformation("Closing fiscal day for device {DeviceId}", deviceId);

            // Fetch and validate current state
            var stateResult = await _counterManager.GetStateAsync(deviceId, cancellationToken);
            if (stateResult.IsFailure)
                return Result.Failure<FiscalDayClosed>(stateResult.Errors);

            var state = stateResult.Value;
            // Day number 0 means no day is open locally. The check happens before any certificate
            // or network work is done.
            if (state.CurrentFiscalDayNo == 0)
            {
                return Error.FiscalDay("NO_OPEN_DAY", "No fiscal day is currently open.");
            }

            // Resolve signing key so it is disposed deterministically (and with it
            // the unmanaged RSA/ECDSA key handle) rather than awaiting the GC.
            var certificate = _certificateResolver(deviceId);
            if (certificate is null)
            {
                return Error.Configuration(
                    "NO_CERTIFICATE",
                    $"No certificate configured for device {deviceId}. Configure a certificate or certificate provider.");
            }

            // The RSA key is tried first, then ECDSA. The using statement disposes whichever key
            // is found when the method exits, including on early returns and exceptions.
            using var privateKey = (System.Security.Cryptography.AsymmetricAlgorithm?)
                certificate.GetRSAPrivateKey()
                ?? certificate.GetECDsaPrivateKey();

            if (privateKey is null)
            {
                return Error.Configuration(
                    "NO_PRIVATE_KEY",
                    "Certificate does not contain a private key required for signing.");
            }

            // Re-arm any transiently failed receipts (device offline at need time —
            // common in a blackout) before flushing, so they can reach ZIMRA once
            // connectivity returns instead of blocking the close behind a parked
            // tombstone. Receipts that still fail afterwards are handled by the
            // portal guidance below.
            if (_stateStore is not null)
            {
                var rearmed = await _stateStore.ResetTransientFailedReceiptsAsync(deviceId, cancellationToken);
                if (rearmed > 0)
                {
                    _logger.LogInformation("Re-armed {Count} transiently-failed receipt(s) before close for device {DeviceId}",
                        rearmed, deviceId);
                }
            }

            // Ensure all queued receipts are submitted first — a close settles the
            // whole day in the real fiscal system, so nothing may be left pending.
            if (_outboxProcessor is not null)
            {
                var drainResult = await _outboxProcessor.ProcessAllAsync(cancellationToken);
                // A failed drain does not stop the close here. The reconciliation that follows
                // blocks the close if receipts are still undelivered.
                if (drainResult.IsSuccess)
                {
                    _logger.LogInformation(
                        "Pre-close drain for device {DeviceId}: {Succeeded} submitted, {Failed} failed",
                        deviceId, drainResult.Value.Succeeded, drainResult.Value.Failed);
                }
            }

            // Reconcile before closing. ZIMRA's CloseDay submits fiscalDayCounters
            // with no individual transactions, so a receipt that never reached it is
            // invisible to ZIMRA's automated validation. Receipts still in motion,
            // receipts rejected by ZIMRA or a gap in the delivered sequence leave
            // the day open.
            var reconcile = await ReconcilePreCloseAsync(deviceId, state, cancellationToken);
            if (reconcile.blocked is not null)
                return reconcile.blocked;
            // This is the delivered count from reconciliation, not LastReceiptCounter. When no
            // state store is configured the two are the same value, because ReconcilePreCloseAsync
            // falls back to LastReceiptCounter.
            int deliveredReceiptCount = reconcile.delivered;

            // Build signature data
            var counters = await _fiscalCounterAccumulator.GetFiscalDayCountersAsync(deviceId, state.CurrentFiscalDayNo, cancellationToken);
            var data = new FiscalDayClosureData
            {
                DeviceId = deviceId,
                FiscalDayNo = state.CurrentFiscalDayNo,
                FiscalDayOpenedDate = DateOnly.FromDateTime(state.FiscalDayOpenedAt!.Value),
                FiscalDayCounters = counters
            };

            // The counters are read once and the same instance is both signed and sent, so the
            // signature matches the submitted totals.
            var signature = _signatureService.GenerateFiscalDaySignature(data, privateKey);

            var client = _clientResolver(deviceId);

            // Build request
            var request = new CloseDayRequest
            {
                DeviceId = deviceId,
                FiscalDayNo = state.CurrentFiscalDayNo,
                FiscalDayCounters = counters,
                FiscalDayDeviceSignature = signature,
                // ReceiptCounter = receipts that actually reached ZIMRA, the value
                // ZIMRA checks contiguity against. LastReceiptCounter can run
                // ahead of /SubmitReceipt acceptance, so sending it directly false-fails
                // CLOSE_FAILED whenever a receipt has not been delivered yet.
                ReceiptCounter = deliveredReceiptCount,
                FiscalDayOpened = state.FiscalDayOpenedAt,
                FiscalDayClosed = closeDateTime
            };

            var response = await client.CloseDayAsync(request, cancellationToken);

            activity?.SetTag("fdms.fiscal_day_no", state.CurrentFiscalDayNo);
            // The day is recorded as close-initiated before polling starts. If polling throws,
            // local state still shows the close was submitted.
            await PersistServerStatusAsync(deviceId, FiscalDayStatus.FiscalDayCloseInitiated, null, cancellationToken);

            return await PollForCloseCompletionAsync(
                deviceId,
                state.CurrentFiscalDayNo,
                closeDateTime,
                response.OperationId,
                client,
                cancellationToken);
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Failed to close fiscal day for device {DeviceId}", deviceId);
            return Error.Api("CLOSE_DAY_FAILED", $"Failed to close fiscal day: {ex.Message}");
        }
    }

    /// <summary>
    /// Reconciles the local outbox state against ZIMRA before closing.
    /// Returns a non-null error (the day stays open) when a close would be unsafe,
    /// and the count of globalNos that reached ZIMRA otherwise.
    /// </summary>
    private async Task<(Result<FiscalDayClosed>? blocked, int delivered)> ReconcilePreCloseAsync(
        int deviceId, CounterState state, CancellationToken cancellationToken)
    {
        // Without a state store nothing can be reconciled. The locally counted receipts are
        // treated as delivered and the close is never blocked here.
        if (_stateStore is null)
            return (null, state.LastReceiptCounter);

        // What is still in motion locally. Pending/Processing/TransientFailed rows
        // are not yet confirmed at ZIMRA and must settle (deliver or park) first.
        var queue = await _stateStore.GetOfflineQueueStatusAsync(deviceId, cancellationToken);
        var (transientFailed, permanentFailed) = await _stateStore.GetFailedReceiptCountsAsync(deviceId, cancellationToken);

        // What actually reached ZIMRA.
        var delivered = await _fiscalCounterAccumulator.GetDeliveredGlobalNosAsync(deviceId, state.CurrentFiscalDayNo, cancellationToken);

        // TransientFailed rows count as in motion alongside Pending and Processing. They were
        // re-armed just before the drain, so any still left here have failed again and must settle
        // before the close.
        int inMotion = queue.PendingCount + queue.ProcessingCount + transientFailed;
        int expected = state.LastReceiptCounter;
        int deliveredCount = delivered.Count;

        // Permanent failures are checked first, ahead of in-motion receipts. Resending cannot
        // clear them, so the caller is sent to the portal rather than told to retry.
        if (permanentFailed > 0)
        {
            return (BuildBlock(
                    "RED_RECEIPTS_PORTAL_ONLY",
                    $"{permanentFailed} receipt(s) were rejected by ZIMRA and cannot be delivered by resending. " +
                    "Complete this fiscal day's close on the ZIMRA portal.",
                    deviceId, expected, deliveredCount, inMotion, permanentFailed),
                deliveredCount);
        }

        if (inMotion > 0)
        {
            // The reported shortfall is the larger of the local queue size and the counter gap.
            // For example, with 10 expected, 7 delivered and 2 in motion, it reports 3.
            return (BuildBlock(
                    "MISSING_RECEIPTS_UNDELIVERED",
                    $"{Math.Max(inMotion, expected - deliveredCount)} receipt(s) have not yet reached " +
                    "ZIMRA. Delivering — retry the close shortly.",
                    deviceId, expected, deliveredCount, inMotion, permanentFailed),
                deliveredCount);
        }

        // ZIMRA's CloseDay carries fiscalDayCounters (aggregates) but no individual
        // receipt list, so a missing globalNo inside the delivered sequence is not
        // detectable from the server: block with guidance instead of closing.
        if (deliveredCount > 0 && (delivered[^1] - delivered[0] + 1) != deliveredCount)
        {
            return (BuildBlock(
                    "SEQUENCE_GAP_PORTAL_ONLY",
                    "The day's delivered receipts are not contiguous (" + string.Join(", ", delivered) + "). " +
                    "A missing receipt inside the sequence has to be delivered before the day can close; if none " +
                    "exists to deliver, complete this fiscal day's close on the ZIMRA portal.",
                    deviceId, expected, deliveredCount, inMotion, permanentFailed),
                deliveredCount);
        }

        return (null, deliveredCount);
    }

    /// <summary>
    /// Every block is a Validation error carrying the counts it was decided on, so callers can show
    /// or act on the numbers and not only the message.
    /// </summary>
    private static Error BuildBlock(string code, string message, int deviceId, int expected, int delivered, int pendingDeliverable, int permanentFailed)
        => new(code, message, ErrorCategory.Validation, new Dictionary<string, object>
        {
            ["deviceId"] = deviceId,
            ["expectedReceiptCount"] = expected,
            ["deliveredReceiptCount"] = delivered,
            ["pendingDeliverableCount"] = pendingDeliverable,
            ["permanentFailedCount"] = permanentFailed
        });

    private async Task<Result<FiscalDayClosed>> PollForCloseCompletionAsync(
        int deviceId,
        int fiscalDayNo,
        DateTime closeDateTime,
        string operationId,
        IZimraFiscalGatewayClient client,
        CancellationToken cancellationToken)
    {
        var options = _pollingOptions ?? new CloseDayPollingOptions();
        // Injected delays allow polling without real waits. The default uses Task.Delay, so
        // cancelling the token ends the wait by throwing, and that is reported as
        // CLOSE_DAY_FAILED.
        var delay = _pollDelay ?? ((TimeSpan d, CancellationToken c) => Task.Delay(d, c));

        // ZIMRA signs off a close only after re-verifying the day asynchronously;
        // polling too early reports the day as still FiscalDayCloseInitiated.
        await delay(options.InitialDelay, cancellationToken);

        // Only Closed and CloseFailed end the loop. Any other status waits one Interval and polls
        // again, and the last attempt also waits before the loop ends.
        for (int attempt = 0; attempt < options.MaxAttempts; attempt++)
        {
            var status = await client.GetStatusAsync(deviceId, cancellationToken);
            await PersistServerStatusAsync(deviceId, status.FiscalDayStatus, status.LastFiscalDayNo, cancellationToken);

            switch (status.FiscalDayStatus)
            {
                case FiscalDayStatus.FiscalDayClosed:
                    Log.FiscalDayClosed(_logger, fiscalDayNo, deviceId);
                    return new FiscalDayClosed(fiscalDayNo, closeDateTime, operationId, false);

                case FiscalDayStatus.FiscalDayCloseFailed:
                    // A missing closing error code is reported as "Unknown" so the error always
                    // carries a processingError value.
                    var errorCode = status.FiscalDayClosingErrorCode?.ToString() ?? "Unknown";
                    _logger.LogWarning("Fiscal day {Day} close failed for device {DeviceId}: {ErrorCode}",
                        fiscalDayNo, deviceId, errorCode);
                    return new Error(
                        "CLOSE_FAILED",
                        $"Fiscal day {fiscalDayNo} close failed on ZIMRA: {errorCode}",
                        ErrorCategory.Validation,
                        new Dictionary<string, object>
                        {
                            ["processingError"] = errorCode,
                            ["fiscalDayNo"] = fiscalDayNo
                        });
            }

            await delay(options.Interval, cancellationToken);
        }

        _logger.LogWarning(
            "CloseDay for device {DeviceId} day {Day} still pending after {N} polls",
            deviceId, fiscalDayNo, options.MaxAttempts);
        // Running out of attempts is not a failure. The result is returned with its pending flag
        // set to true, because ZIMRA may still finish the close later.
        return new FiscalDayClosed(fiscalDayNo, closeDateTime, operationId, true);
    }

    /// <summary>
    /// Persists the day status ZIMRA last reported, so the local device state no
    /// longer reports a day as open once the server has confirmed it closed.
    /// </summary>
    private async Task PersistServerStatusAsync(
        int deviceId, FiscalDayStatus serverStatus, int? serverLastFiscalDayNo, CancellationToken cancellationToken)
    {
        if (_stateStore is null)
            return;

        try
        {
            var device = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
            if (device is null)
                return;

            // Local state advances only when ZIMRA reports a closed day past the one tracked
            // locally. A closed status for the same or an earlier day only updates the status
            // string, and CurrentFiscalDayNo is left as it is.
            if (serverStatus == FiscalDayStatus.FiscalDayClosed
                && device.CurrentFiscalDayNo > 0
                && serverLastFiscalDayNo.HasValue
                && serverLastFiscalDayNo.Value > device.CurrentFiscalDayNo)
            {
                // ZIMRA closed a day past the locally tracked one: the local state is
                // stale, so adopt ZIMRA's day and leave the device closed. Keeping the
                // locally open day would trap the device in DAY_ALREADY_OPEN forever,
                // leaving every receipt stuck in the offline queue with no way to drain.
                _logger.LogWarning(
                    "Device {DeviceId}: local fiscal day {LocalDay} ({LocalStatus}) is stale — ZIMRA reports day {ServerDay} closed. Adopting ZIMRA's day so a new day can be opened.",
                    deviceId, device.CurrentFiscalDayNo, device.FiscalDayStatus ?? "unknown",
                    serverLastFiscalDayNo.Value);

                device.CurrentFiscalDayNo = serverLastFiscalDayNo.Value;
            }

            // The status is saved on every call, including FiscalDayCloseInitiated, so local state
            // follows each poll result.
            device.FiscalDayStatus = serverStatus.ToString();
            await _stateStore.SaveDeviceStateAsync(device, cancellationToken);
        }
        catch (Exception ex)
        {
            // Best-effort persistence.
            _logger.LogWarning(ex, "Failed to persist refreshed fiscal day status for device {DeviceId}", deviceId);
        }
    }


    /// <inheritdoc />
    public async Task<Result<FiscalDayStatusResult>> GetStatusAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting fiscal day status for device {DeviceId}", deviceId);
            var client = _clientResolver(deviceId);

            var response = await client.GetStatusAsync(deviceId, cancellationToken);

            await PersistServerStatusAsync(deviceId, response.FiscalDayStatus, response.LastFiscalDayNo, cancellationToken);

            // Get local state for comparison
            var stateResult = await _counterManager.GetStateAsync(deviceId, cancellationToken);
            // Local state is optional in the status call. A failure to read it gives a receipt
            // count of 0 instead of an error.
            int localCount = stateResult.IsSuccess ? stateResult.Value.LastReceiptCounter : 0;

            return new FiscalDayStatusResult(
                FiscalDayNo: response.LastFiscalDayNo ?? 0,
                Status: response.FiscalDayStatus,
                OpenedAt: response.FiscalDayStatus == FiscalDayStatus.FiscalDayOpened
                    ? (stateResult.IsSuccess ? stateResult.Value.FiscalDayOpenedAt : null) ?? CatTimeZone.Now.Date
                    : null,
                ReceiptCount: localCount,
                ReconciliationMode: response.FiscalDayReconciliationMode,
                ProcessingError: response.FiscalDayClosingErrorCode?.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get fiscal day status for device {DeviceId}", deviceId);
            return Error.Api("STATUS_FAILED", $"Failed to get fiscal day status: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<ReconciliationResult>> ReconcileAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Reconciling fiscal day receipts for device {DeviceId}", deviceId);

            // Get local state
            var stateResult = await _counterManager.GetStateAsync(deviceId, cancellationToken);
            if (stateResult.IsFailure)
                return Result.Failure<ReconciliationResult>(stateResult.Errors);

            var state = stateResult.Value;

            // Get server status
            var client = _clientResolver(deviceId);
            var status = await client.GetStatusAsync(deviceId, cancellationToken);

            if (status.FiscalDayStatus != FiscalDayStatus.FiscalDayOpened)
            {
                return Error.FiscalDay("NO_FISCAL_DAY_OPEN",
                    "No fiscal day is currently open. Reconciliation requires an active fiscal day.");
            }

            // Receipt global numbers are compared, not counts. A missing server value is treated
            // as 0, so any local receipt makes the result MissingOnServer.
            int serverCount = status.LastReceiptGlobalNo ?? 0;
            int localCount = state.LastReceiptGlobalNo;
            // A positive difference means local is ahead of the server. For example, local 12
            // against server 10 gives +2 and MissingOnServer.
            int difference = localCount - serverCount;
            bool isInSync = difference == 0;

            var reconciliationStatus = difference switch
            {
                0 => ReconciliationStatus.InSync,
                > 0 => ReconciliationStatus.MissingOnServer,
                _ => ReconciliationStatus.ExtraOnServer
            };

            _logger.LogDebug(
                "Reconciliation for device {DeviceId}: Local={LocalCount}, Server={ServerCount}, Status={Status}",
                deviceId, localCount, serverCount, reconciliationStatus);

            return new ReconciliationResult(
                IsInSync: isInSync,
                LocalCount: localCount,
                ServerCount: serverCount,
                Discrepancy: difference,
                Status: reconciliationStatus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reconcile fiscal day for device {DeviceId}", deviceId);
            return Error.Api("RECONCILE_FAILED", $"Failed to reconcile fiscal day: {ex.Message}");
        }
    }

}
