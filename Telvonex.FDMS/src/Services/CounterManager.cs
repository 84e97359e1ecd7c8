using System.Collections.Concurrent;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Results;
using Telvonex.FDMS.Contracts.Extensions;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Diagnostics;
using Telvonex.FDMS.Operations;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Services;

/// <summary>
/// Implementation of ICounterManager.
/// Uses database-backed atomic operations for crash recovery and consistency.
/// All state is persisted to IFdmsStateStore to survive process crashes.
/// </summary>
internal sealed class CounterManager : ICounterManager
{
    // Per-device lock for ZIMRA's RCPT030 ordering rule.
    // Keyed by deviceId - ensures sequential receipt ordering within the same device.
    // Lock scope: held for the duration of the dated ReserveNextAsync call.
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> DateLocks = new();

    // Per-device in-memory record of the last receipt date accepted for signing.
    // Updated under dateLock after a successful reservation. The durable
    // LastSubmittedReceiptDate on the DeviceState row is also consulted, and the
    // later of the two is used as the ordering watermark.
    private static readonly ConcurrentDictionary<int, DateTime> LastSignedReceiptDates = new();

    private readonly IFdmsStateStore _stateStore;
    private readonly ILogger<CounterManager> _logger;

    public CounterManager(
        IFdmsStateStore stateStore,
        ILogger<CounterManager> logger)
    {
        _stateStore = stateStore;
        _logger = logger;
    }

    /// <summary>
    /// Atomically reserves the next receipt counter and global number for a device,
    /// and returns an effective receipt date that satisfies ZIMRA's RCPT030 rule
    /// (each receipt must be dated later than the previous one).
    /// Thread-safe: per-device lock prevents concurrent access for ZIMRA ordering.
    /// </summary>
    public async Task<Result<CounterReservation>> ReserveNextAsync(
        int deviceId,
        DateTime receiptDate,
        CancellationToken cancellationToken = default)
    {
        // Per-device lock ensures sequential RCPT030 ordering for this device.
        // Other devices are unaffected (Device A can sign in parallel with Device B).
        var dateLock = DateLocks.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));
        // Locks are never removed from DateLocks, so one SemaphoreSlim per device lives for the
        // whole process. If the wait is cancelled, the exception propagates before the try block,
        // so Release is not called for a lock that was never taken.
        await dateLock.WaitAsync(cancellationToken);
        try
        {
            var deviceState = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
            // The in-memory watermark covers dates accepted since the process started. The durable
            // date on the row covers dates from before a restart, and taking the later of the two
            // keeps ordering intact in both cases.
            DateTime? lastAccepted = LastSignedReceiptDates.TryGetValue(deviceId, out var cached)
                ? cached
                : null;
            // The durable LastSubmittedReceiptDate wins over the in-memory value
            // when it is later.
            if (deviceState?.LastSubmittedReceiptDate is DateTime durableWatermark &&
                (lastAccepted is null || durableWatermark > lastAccepted))
            {
                lastAccepted = durableWatermark;
            }
            // The fiscal day opening time is also a floor, when the requested
            // date is not more than a second before it.
            if (deviceState?.FiscalDayOpenedAt is DateTime openedAt &&
                receiptDate >= openedAt.AddSeconds(-1))
            {
                // The open time counts as a floor only when it is later than the watermark at
                // whole-second precision. A receipt requested more than one second before opening
                // skips this floor entirely and is ordered only against earlier receipts.
                if (lastAccepted is null || ToWholeSecond(openedAt) > ToWholeSecond(lastAccepted.Value))
                {
                    lastAccepted = openedAt;
                }
            }

            // Truncation keeps the original Kind, so receipt dates and stored dates are compared
            // as raw ticks with no conversion between kinds.
            var receiptDateWholeSecond = ToWholeSecond(receiptDate);
            if (lastAccepted is not null)
            {
                var bumped = ToWholeSecond(lastAccepted.Value);
                if (receiptDateWholeSecond <= bumped)
                {
                    // A clash moves the date to one second after the watermark, not one second
                    // after the requested time. For example, with a watermark of 10:00:05 and a
                    // requested time of 10:00:05.700 or 10:00:03, both become 10:00:06.
                    receiptDateWholeSecond = bumped.AddSeconds(1);
                }
            }

            // Atomically increments both Counter and GlobalNo in database (returns CounterReservation)
            // This survives crashes - if process dies here, counter won't be incremented
            var reservationResult = await ReserveNextAsync(deviceId, cancellationToken);
            // On failure, return before touching LastSignedReceiptDates, so a refused reservation
            // never advances the watermark.
            if (reservationResult.IsFailure)
                return reservationResult;

            // Record the date this reservation was made against.
            LastSignedReceiptDates[deviceId] = receiptDateWholeSecond;

            // Log when the effective receipt date differs from the requested one.
            if (receiptDateWholeSecond != ToWholeSecond(receiptDate))
            {
                _logger.LogInformation(
                    "Receipt {GlobalNo} for device {DeviceId} dated {Effective:yyyy-MM-dd HH:mm:ss} instead of {Requested:yyyy-MM-dd HH:mm:ss.fff}: " +
                    "ZIMRA requires each receipt to be later than the last (RCPT030)",
                    reservationResult.Value.GlobalNo, deviceId, receiptDateWholeSecond, receiptDate);
            }

            // The returned reservation always carries the adjusted whole-second date, never the
            // caller's original value. Callers must sign with this date so that the watermark and
            // the signed receipt agree.
            return reservationResult.Value with { ReceiptDate = receiptDateWholeSecond };
        }
        finally
        {
            dateLock.Release();
        }
    }

    // Receipt dates are compared and returned at whole-second precision.
    private static DateTime ToWholeSecond(DateTime value)
        => new(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), value.Kind);

    /// <summary>
    /// Atomically reserves the next global counter without supplying a receipt date.
    /// </summary>
    public async Task<Result<CounterReservation>> ReserveNextAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        // Verify device state exists
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        // This read only gates the reservation. The counter values come from the store's own
        // atomic increment, not from this snapshot.
        if (state == null)
        {
            _logger.LogWarning("Device {DeviceId} not found when reserving counter", deviceId);
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} is not registered. Initialize state first.");
        }

        // Verify there's an open fiscal day
        if (state.CurrentFiscalDayNo == 0)
        {
            _logger.LogWarning("Attempted to reserve counter for device {DeviceId} with no open fiscal day", deviceId);
            return Error.FiscalDay(
                errorCode: "NO_OPEN_DAY",
                message: "Cannot submit receipt - no fiscal day is open. Call OpenDayAsync first.");
        }

        // Refuse to reserve a counter when the fiscal day status on ZIMRA means
        // submission should be paused.
        if (ZimraResponse.ShouldPauseSubmission(state.FiscalDayStatus))
        {
            _logger.LogWarning(
                "Refused to reserve a counter for device {DeviceId}: fiscal day {FiscalDayNo} is {Status}",
                deviceId, state.CurrentFiscalDayNo, state.FiscalDayStatus);
            return new Error(
                "FISCAL_DAY_NOT_OPEN",
                $"Cannot fiscalise: fiscal day {state.CurrentFiscalDayNo} is {state.FiscalDayStatus} on ZIMRA, so " +
                "a receipt signed now would not be accepted for it. Open a new fiscal day first.",
                ErrorCategory.FiscalDay,
                new Dictionary<string, object>
                {
                    ["fiscalDayNo"] = state.CurrentFiscalDayNo,
                    ["fiscalDayStatus"] = state.FiscalDayStatus
                });
        }

        // WATCHDOG CHECK:
        // ZIMRA enforces a maximum fiscal day duration.
        // If the day has been open too long, it must be closed before submitting receipts.
        if (state.FiscalDayOpenedAt.HasValue && state.TaxpayerDayMaxHrs.HasValue)
        {
            // Elapsed time is measured on CatTimeZone.Now, the same clock that sets
            // FiscalDayOpenedAt in ResetForNewDayAsync, so the two values are directly comparable.
            // A TaxpayerDayMaxHrs of 0 makes any open day count as expired.
            var elapsed = CatTimeZone.Now - state.FiscalDayOpenedAt.Value;
            if (elapsed.TotalHours > state.TaxpayerDayMaxHrs.Value)
            {
                _logger.LogWarning(
                    "Fiscal day for device {DeviceId} has exceeded max hours ({MaxHrs}h). Elapsed: {Elapsed}h",
                    deviceId, state.TaxpayerDayMaxHrs, elapsed.TotalHours);
                return Error.FiscalDay(
                    errorCode: "FISCAL_DAY_EXPIRED",
                    message: $"Fiscal day has exceeded the maximum allowed duration of {state.TaxpayerDayMaxHrs} hours. Close the current day and open a new one.");
            }
        }

        // Checks run in a fixed order before any counter moves: device exists, a day is open, the
        // day status permits submission, and the day has not expired. A refused request therefore
        // leaves Counter and GlobalNo unchanged.
        try
        {
            // Reserve next atomically using database transaction
            // This may retry internally due to concurrency
            var reservation = await _stateStore.ReserveNextCounterAsync(deviceId, cancellationToken);

            Log.CounterReserved(_logger, reservation.Counter, reservation.GlobalNo, deviceId, 1);

            return reservation;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not found"))
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: ex.Message);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("contention") || ex.Message.Contains("Failed to reserve"))
        {
            // The zero passed here is a fixed value, not a retry count taken from the store.
            Log.CounterMaxRetriesExhausted(_logger, deviceId, 0);
            return Error.Concurrency(
                errorCode: "COUNTER_CONFLICT",
                message: ex.Message);
        }
    }

    /// <summary>
    /// Updates the last receipt hash for a device.
    /// Used to chain receipts sequentially.
    /// </summary>
    public async Task<Result<bool>> UpdateHashAsync(
        int deviceId,
        string receiptHash,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }

        // This write is not guarded by the per-device lock, so two concurrent hash updates for the
        // same device are resolved by whichever save lands last.
        state.LastReceiptHash = receiptHash;
        await _stateStore.SaveDeviceStateAsync(state, cancellationToken);

        _logger.LogDebug("Updated hash for device {DeviceId}", deviceId);
        return true;
    }

    /// <summary>
    /// Resets counters for a new fiscal day.
    /// Called when a new fiscal day is opened.
    /// </summary>
    public async Task<Result<bool>> ResetForNewDayAsync(
        int deviceId,
        int fiscalDayNo,
        int? lastReceiptGlobalNo = null,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }

        state.CurrentFiscalDayNo = fiscalDayNo;
        // The per-day counter and the hash chain restart together with the new day.
        state.LastReceiptCounter = 0;
        state.LastReceiptHash = null;
        // This opening time later serves as both the expiry base and the date floor in
        // ReserveNextAsync.
        state.FiscalDayOpenedAt = CatTimeZone.Now;
        state.FiscalDayStatus = nameof(FiscalDayStatus.FiscalDayOpened);

        // Never move LastReceiptGlobalNo backwards. The per-fiscal-day receipt counter
        // resets to 0, but the global number is device-wide and continues across
        // fiscal-day boundaries.
        var derivedGlobal = await _stateStore.GetMaxKnownGlobalNoAsync(deviceId, cancellationToken);
        // Taking the maximum of the derived value, the caller's value and zero means a null or
        // smaller argument can never lower the global number. For example, derived 120 and caller
        // 95 gives 120.
        state.LastReceiptGlobalNo = Math.Max(derivedGlobal, lastReceiptGlobalNo ?? 0);

        await _stateStore.SaveDeviceStateAsync(state, cancellationToken);

        _logger.LogInformation(
            "Reset counters for device {DeviceId} for fiscal day {FiscalDayNo}",
            deviceId, fiscalDayNo);

        return true;
    }

    /// <summary>
    /// Gets the current counter state for a device.
    /// </summary>
    public async Task<Result<CounterState>> GetStateAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }

        return new CounterState(
            DeviceId: state.DeviceId,
            LastReceiptCounter: state.LastReceiptCounter,
            LastReceiptGlobalNo: state.LastReceiptGlobalNo,
            LastReceiptHash: state.LastReceiptHash,
            CurrentFiscalDayNo: state.CurrentFiscalDayNo,
            FiscalDayOpenedAt: state.FiscalDayOpenedAt,
            OperatingMode: state.OperatingMode,
            CertificateValidTill: state.CertificateValidTill,
            VatNumber: state.VatNumber,
            TaxpayerTin: state.TaxpayerTin
        );
    }

    /// <summary>
    /// Initializes state for a new device.
    /// Must be called before using the counter manager for a device.
    /// </summary>
    public async Task<Result<bool>> InitializeDeviceAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        // Initialising an existing device returns success without changing its stored state, so
        // repeated calls are harmless.
        var exists = await _stateStore.DeviceExistsAsync(deviceId, cancellationToken);
        if (exists)
        {
            _logger.LogDebug("Device {DeviceId} already initialized", deviceId);
            return true;
        }

        var state = new DeviceState
        {
            DeviceId = deviceId,
            CurrentFiscalDayNo = 0,
            LastReceiptCounter = 0,
            LastReceiptGlobalNo = 0,
            LastReceiptHash = null
        };

        await _stateStore.AddDeviceStateAsync(state, cancellationToken);

        _logger.LogInformation("Initialized state for device {DeviceId}", deviceId);
        return true;
    }

    /// <summary>
    /// Updates the dynamically discovered QR code base URL for a device.
    /// Called during status sync or other server responses that may reveal the correct QR code URL.
    /// </summary>
    public async Task<Result<bool>> UpdateQrCodeBaseUrlAsync(
        int deviceId,
        string qrCodeBaseUrl,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} is not registered. Initialize state first.");
        }

        state.QrCodeBaseUrl = qrCodeBaseUrl;
        // This timestamp is in UTC, unlike the fiscal-day times, which come from CatTimeZone.
        state.QrCodeBaseUrlUpdatedAt = DateTime.UtcNow;
        await _stateStore.SaveDeviceStateAsync(state, cancellationToken);

        _logger.LogDebug("Updated QR code base URL for device {DeviceId}: {QrUrl}", deviceId, qrCodeBaseUrl);
        return true;
    }

    /// <summary>
    /// Gets the current QR code base URL for a device.
    /// Returns null if not yet discovered.
    /// </summary>
    public async Task<Result<string?>> GetQrCodeBaseUrlAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }

        return state.QrCodeBaseUrl;
    }

    #region In-Flight Receipt Tracking

    /// <summary>
    /// Marks a global receipt number as in-flight.
    /// Called immediately after reserving a counter, before HTTP submission.
    /// </summary>
    public async Task<Result<bool>> SetInFlightAsync(
        int deviceId,
        int globalNo,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _stateStore.SetInFlightAsync(deviceId, globalNo, cancellationToken);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Every InvalidOperationException from the store is reported as a missing device here,
            // whatever its message.
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }
    }

    /// <summary>
    /// Clears the in-flight marker for a device.
    /// Called after receiving a definitive response (success or validation error).
    /// </summary>
    public async Task<Result<bool>> ClearInFlightAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _stateStore.ClearInFlightAsync(deviceId, cancellationToken);
            return true;
        }
        catch (InvalidOperationException)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} not found.");
        }
    }

    /// <summary>
    /// Gets the currently in-flight global number for a device.
    /// Returns null if no receipt is in-flight.
    /// </summary>
    public async Task<Result<int?>> GetInFlightAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        // No existence check is made here, so an unknown device is not reported as NOT_FOUND by
        // this method. The result is whatever the store returns.
        return await _stateStore.GetInFlightAsync(deviceId, cancellationToken);
    }

    #endregion In-Flight Receipt Tracking

    #region Device Config Cache

    /// <summary>
    /// Updates the cached device configuration from FDMS response.
    /// Caches taxpayer info, operating mode, certificate expiry, and day max hours.
    /// </summary>
    public async Task<Result<bool>> UpdateDeviceConfigCacheAsync(
        int deviceId,
        DeviceConfig config,
        DateTime refreshedAt,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        if (state == null)
        {
            return Error.NotFound(
                errorCode: "DEVICE_NOT_FOUND",
                message: $"Device {deviceId} is not registered. Initialize state first.");
        }

        // Cache config values
        state.TaxpayerDayMaxHrs = config.DayMaxHrs;
        state.DayEndNotificationHrs = config.DayEndNotificationHrs;
        state.OperatingMode = (int)config.OperatingMode;
        state.CertificateValidTill = config.CertificateValidTo;

        // Cache taxpayer info
        state.VatNumber = config.Taxpayer.VatNumber;
        state.TaxpayerName = config.Taxpayer.Name;
        state.TaxpayerTin = config.Taxpayer.Tin;
        state.DeviceSerialNo = config.Taxpayer.DeviceSerialNo;
        state.BranchName = config.Taxpayer.BranchName;
        state.BranchAddress = config.Taxpayer.BranchAddressLine;
        state.BranchPhone = config.Taxpayer.BranchPhone;
        state.BranchEmail = config.Taxpayer.BranchEmail;

        state.ConfigRefreshedAt = refreshedAt;

        await _stateStore.SaveDeviceStateAsync(state, cancellationToken);

        _logger.LogDebug(
            "Updated config cache for device {DeviceId}: taxpayer={Taxpayer} TIN={Tin} MaxHrs={MaxHrs} Mode={Mode} CertValid={CertValid}",
            deviceId, config.Taxpayer.Name, config.Taxpayer.Tin, config.DayMaxHrs, config.OperatingMode, config.CertificateValidTo);

        return true;
    }

    /// <summary>
    /// Gets cached device config from local state store.
    /// Returns null if config not yet cached or device not found.
    /// </summary>
    public async Task<CachedDeviceConfig?> GetCachedConfigAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        var state = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
        // A null ConfigRefreshedAt marks config as never cached. Both a missing device and an
        // uncached device return null, so callers cannot tell the two apart.
        if (state?.ConfigRefreshedAt == null)
        {
            return null;
        }

        return new CachedDeviceConfig(
            Taxpayer: new TaxpayerDetails(
                Name: state.TaxpayerName ?? string.Empty,
                Tin: state.TaxpayerTin ?? string.Empty,
                VatNumber: state.VatNumber,
                DeviceSerialNo: state.DeviceSerialNo ?? string.Empty,
                BranchName: state.BranchName ?? string.Empty,
                BranchAddress: null,
                BranchPhone: state.BranchPhone,
                BranchEmail: state.BranchEmail),
            BranchAddressLine: state.BranchAddress,
            OperatingMode: (DeviceOperatingMode)(state.OperatingMode ?? 0),
            CertificateValidTo: state.CertificateValidTill,
            DayMaxHrs: state.TaxpayerDayMaxHrs ?? 0,
            DayEndNotificationHrs: state.DayEndNotificationHrs ?? 0,
            RefreshedAt: state.ConfigRefreshedAt.Value);
    }
    #endregion Device Config Cache
}
