namespace Telvonex.FDMS.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Internal — device-scoped receipt counter management.
/// </summary>
internal interface ICounterManager
{
    /// <summary>Reserves the next receipt number (today's date).</summary>
    Task<Result<CounterReservation>> ReserveNextAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Reserves the next receipt number (specific date).</summary>
    Task<Result<CounterReservation>> ReserveNextAsync(int deviceId, DateTime receiptDate, CancellationToken cancellationToken = default);

    /// <summary>Updates the hash of the last processed receipt.</summary>
    Task<Result<bool>> UpdateHashAsync(int deviceId, string receiptHash, CancellationToken cancellationToken = default);

    /// <summary>Resets counter for a new day and links it to the issuing fiscal day.</summary>
    Task<Result<bool>> ResetForNewDayAsync(int deviceId, int fiscalDayNo, int? lastReceiptGlobalNo = null, CancellationToken cancellationToken = default);

    /// <summary>Gets the current counter state.</summary>
    Task<Result<CounterState>> GetStateAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Initializes the counters for a device.</summary>
    Task<Result<bool>> InitializeDeviceAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Updates the QR code base URL cached for a device.</summary>
    Task<Result<bool>> UpdateQrCodeBaseUrlAsync(int deviceId, string qrCodeBaseUrl, CancellationToken cancellationToken = default);

    /// <summary>Gets the cached QR code base URL for a device.</summary>
    Task<Result<string>> GetQrCodeBaseUrlAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Marks a global number as the device's in-flight (sent but not yet confirmed) receipt.</summary>
    Task<Result<bool>> SetInFlightAsync(int deviceId, int globalNo, CancellationToken cancellationToken = default);

    /// <summary>Clears the device's in-flight global number.</summary>
    Task<Result<bool>> ClearInFlightAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Returns the device's in-flight global number, or null when none is outstanding.</summary>
    Task<Result<int?>> GetInFlightAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Updates the cached device parameters from a fresh device configuration.</summary>
    Task<Result<bool>> UpdateDeviceConfigCacheAsync(int deviceId, DeviceConfig config, DateTime refreshedAt, CancellationToken cancellationToken = default);

    /// <summary>Reads the cached device parameters, or null when none are available.</summary>
    Task<CachedDeviceConfig?> GetCachedConfigAsync(int deviceId, CancellationToken cancellationToken = default);
}
