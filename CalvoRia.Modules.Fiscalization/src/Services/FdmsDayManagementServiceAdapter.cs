/*
 * Wraps an external fiscal-device SDK so callers get ErrorOr results for opening, closing and
 * querying the fiscal day and for fetching the device's tax configuration. Each public operation
 * first resolves the device ID from the configuration service through GetDeviceId, calls one SDK
 * operation with it, logs the outcome and converts SDK errors through MapSdkErrors. Unexpected
 * exceptions become Failure errors instead of propagating. Closing the day first drains the SDK
 * outbox when one is present. IsFiscalDayOpenAsync builds on GetFiscalDayStatusAsync rather than
 * calling the SDK itself.
 */
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Models.Enums;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Errors;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Adapter that wraps the FDMS SDK fiscal day operations (open, close, status)
/// and resolves the device ID from FdmsConfigurationService.
/// </summary>
public class FdmsDayManagementServiceAdapter : IFdmsDayManagementService
{
    /// <summary>
    /// Supplies the FiscalDay, Outbox and Device operation groups used below; Outbox is checked for
    /// null before use, the others are not.
    /// </summary>
    private readonly IFdmsSdk _sdk;
    /// <summary>
    /// Read on every public call through GetDeviceId, so a configuration change takes effect on the
    /// next operation without rebuilding the adapter.
    /// </summary>
    private readonly FdmsConfigurationService _configurationService;
    private readonly ILogger<FdmsDayManagementServiceAdapter> _logger;

    public FdmsDayManagementServiceAdapter(
        IFdmsSdk sdk,
        FdmsConfigurationService configurationService,
        ILogger<FdmsDayManagementServiceAdapter> logger)
    {
        _sdk = sdk;
        _configurationService = configurationService;
        _logger = logger;
    }

    /// <summary>
    /// Opens a fiscal day for the device.
    /// </summary>
    public async Task<ErrorOr<Success>> OpenFiscalDayAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A configuration failure is returned as-is before any SDK call or log line about the
            // device, so the caller sees the configuration service's own errors.
            var deviceIdResult = GetDeviceId();
            if (deviceIdResult.IsError)
            {
                return deviceIdResult.Errors;
            }

            _logger.LogInformation("Opening fiscal day for device {DeviceId}", deviceIdResult.Value);

            var result = await _sdk.FiscalDay.OpenAsync(deviceIdResult.Value, cancellationToken);

            return result.Match<ErrorOr<Success>>(
                opened =>
                {
                    _logger.LogInformation(
                        "Fiscal day opened successfully, day number: {FiscalDayNo}",
                        opened.FiscalDayNo);
                    return Result.Success;
                },
                errors =>
                {
                    // The joined text is only for the log; the caller receives the structured
                    // errors from MapSdkErrors instead.
                    var errorMessage = string.Join("; ", errors.Select(e => e.Message));
                    _logger.LogError("Error opening fiscal day: {Errors}", errorMessage);
                    // Produces codes under the "FiscalDay.OpenFiscalDay" prefix, which differ from
                    // the "FiscalDay.OpenError" code used for thrown exceptions, so callers can
                    // tell SDK-reported errors from exceptions.
                    return MapSdkErrors(errors, "OpenFiscalDay");
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error opening fiscal day");
            // Only the exception message reaches the caller; the full exception with stack trace
            // goes to the log.
            return Error.Failure("FiscalDay.OpenError", ex.Message);
        }
    }

    /// <summary>
    /// Closes the current fiscal day for the device.
    /// </summary>
    public async Task<ErrorOr<FdmsDayCloseResult>> CloseFiscalDayAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var deviceIdResult = GetDeviceId();
            if (deviceIdResult.IsError)
            {
                return deviceIdResult.Errors;
            }

            // Flush any pending receipts before closing the day.
            if (_sdk.Outbox is not null)
            {
                _logger.LogInformation("Flushing outbox before closing fiscal day for device {DeviceId}", deviceIdResult.Value);
                // Runs before CloseAsync so queued receipts are submitted while the day is still
                // open; moving it after the close would leave them outside the day being closed.
                var flushResult = await _sdk.Outbox.ProcessAllAsync(cancellationToken);

                // A successful flush can still report failed items in its counts, for example 5
                // processed, 4 succeeded and 1 failed, and the close goes ahead in that case as
                // well.
                if (flushResult.IsSuccess)
                {
                    _logger.LogInformation(
                        "Outbox flush completed: {Processed} processed, {Succeeded} succeeded, {Failed} failed",
                        flushResult.Value.Processed,
                        flushResult.Value.Succeeded,
                        flushResult.Value.Failed);
                }
                else
                {
                    // Non-fatal: log and continue to close day even if some receipts failed to submit
                    _logger.LogWarning(
                        "Outbox flush encountered errors before fiscal day close: {Errors}",
                        string.Join("; ", flushResult.Errors.Select(e => e.Message)));
                }
            }

            _logger.LogInformation("Closing fiscal day for device {DeviceId}", deviceIdResult.Value);

            // Reached whether the flush succeeded or not, and also when there is no outbox at all.
            var result = await _sdk.FiscalDay.CloseAsync(deviceIdResult.Value, cancellationToken);

            return result.Match<ErrorOr<FdmsDayCloseResult>>(
                closed =>
                {
                    _logger.LogInformation(
                        "Fiscal day closed successfully, day number: {FiscalDayNo}, operation ID: {OperationId}",
                        closed.FiscalDayNo,
                        closed.OperationId);
                    // Only the day number and closing time reach the caller; the operation ID is
                    // logged but not returned.
                    return new FdmsDayCloseResult(closed.FiscalDayNo, closed.ClosedAt);
                },
                errors =>
                {
                    var errorMessage = string.Join("; ", errors.Select(e => e.Message));
                    _logger.LogError("Error closing fiscal day: {Errors}", errorMessage);
                    return MapSdkErrors(errors, "CloseFiscalDay");
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error closing fiscal day");
            return Error.Failure("FiscalDay.CloseError", ex.Message);
        }
    }

    /// <summary>
    /// Gets the current fiscal day status for the device.
    /// </summary>
    public async Task<ErrorOr<FiscalDayStatus>> GetFiscalDayStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var deviceIdResult = GetDeviceId();
            if (deviceIdResult.IsError)
            {
                return deviceIdResult.Errors;
            }

            _logger.LogDebug("Getting fiscal day status for device {DeviceId}", deviceIdResult.Value);

            var result = await _sdk.FiscalDay.GetStatusAsync(deviceIdResult.Value, cancellationToken);

            return result.Match<ErrorOr<FiscalDayStatus>>(
                status =>
                {
                    _logger.LogDebug("Fiscal day status is {Status}", status.Status);
                    // Returns just the status enum from the SDK response and drops any other
                    // fields it carries.
                    return status.Status;
                },
                errors =>
                {
                    var errorMessage = string.Join("; ", errors.Select(e => e.Message));
                    _logger.LogError("Error getting fiscal day status: {Errors}", errorMessage);
                    return MapSdkErrors(errors, "GetFiscalDayStatus");
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error getting fiscal day status");
            return Error.Failure("FiscalDay.StatusError", ex.Message);
        }
    }

    /// <summary>
    /// Checks if a fiscal day is currently open.
    /// </summary>
    public async Task<ErrorOr<bool>> IsFiscalDayOpenAsync(CancellationToken cancellationToken = default)
    {
        // Errors from the status query, including configuration and exception failures, pass
        // through unchanged.
        var statusResult = await GetFiscalDayStatusAsync(cancellationToken);

        if (statusResult.IsError)
        {
            return statusResult.Errors;
        }

        // Any status other than FiscalDayOpened yields false, so a day in any other state counts
        // as not open rather than as an error.
        return statusResult.Value == FiscalDayStatus.FiscalDayOpened;
    }

    /// <summary>
    /// Refreshes the cached tax configuration from ZIMRA.
    /// </summary>
    public async Task<ErrorOr<Success>> RefreshTaxConfigurationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var deviceIdResult = GetDeviceId();
            if (deviceIdResult.IsError)
            {
                return deviceIdResult.Errors;
            }

            _logger.LogInformation("Refreshing tax configuration from ZIMRA for device {DeviceId}", deviceIdResult.Value);

            // Uses the device-level SDK group rather than FiscalDay, but follows the same device
            // ID resolution.
            var result = await _sdk.Device.GetConfigAsync(deviceIdResult.Value, cancellationToken);

            return result.Match<ErrorOr<Success>>(
                config =>
                {
                    _logger.LogInformation(
                        "Tax configuration refreshed successfully. Cached {TaxCount} applicable tax rates",
                        config.TaxRates?.Count ?? 0);

                    if (config.TaxRates != null)
                    {
                        foreach (var tax in config.TaxRates)
                        {
                            _logger.LogDebug(
                                "Cached tax: TaxId={TaxId}, Name={TaxName}, Rate={TaxPercent}%",
                                tax.TaxId, tax.TaxName, tax.TaxPercent);
                        }
                    }

                    return Result.Success;
                },
                errors =>
                {
                    var errorMessage = string.Join("; ", errors.Select(e => e.Message));
                    _logger.LogWarning("Failed to refresh tax configuration (non-fatal): {Errors}", errorMessage);
                    // SDK errors are logged as a warning and then turned into Success, so a caller
                    // cannot tell from the result whether the refresh worked.
                    return Result.Success;
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error refreshing tax configuration (non-fatal)");
            // Exceptions are also reduced to a warning and Success; only a configuration failure
            // from GetDeviceId returns an error from this method.
            return Result.Success;
        }
    }

    /// <summary>
    /// Returns the configuration service's errors unchanged and logs their descriptions joined with
    /// commas.
    /// </summary>
    private ErrorOr<int> GetDeviceId()
    {
        var configResult = _configurationService.GetFdmsConfiguration();

        if (configResult.IsError)
        {
            _logger.LogError("Failed to load FDMS configuration: {Errors}",
                string.Join(", ", configResult.Errors.Select(e => e.Description)));
            return configResult.Errors;
        }

        return configResult.Value.DeviceId;
    }

    /// <summary>
    /// Prefixes the operation name, so "CloseFiscalDay" becomes the code base
    /// "FiscalDay.CloseFiscalDay" passed with the SDK's error list to the shared mapper.
    /// </summary>
    private static Error MapSdkErrors(IReadOnlyList<Telvonex.FDMS.Contracts.Results.Error> errors, string operation) =>
        SdkErrorMapper.Map(errors, "FiscalDay." + operation);
}
