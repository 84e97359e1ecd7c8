using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Services;

/// <summary>
/// Service for tax configuration caching and resolution.
/// Caches taxes from VerifyTaxpayerInformation/GetConfig and resolves TaxPercent → TaxId.
/// </summary>
internal sealed class TaxConfigurationService : ITaxConfigurationService
{
    private readonly IFdmsStateStore _stateStore;
    private readonly ILogger<TaxConfigurationService> _logger;

    public TaxConfigurationService(IFdmsStateStore stateStore, ILogger<TaxConfigurationService> logger)
    {
        _stateStore = stateStore;
        _logger = logger;
    }

    /// <summary>
    /// Updates the cached taxes for a device from verification/config responses.
    /// </summary>
    public async Task<Result<bool>> UpdateCachedTaxesAsync(
        int deviceId,
        IEnumerable<TaxRate> taxes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The input is materialised once so it is enumerated a single time for both the count
            // and the conversion. Because this runs inside the try, a null or throwing sequence
            // becomes an error result rather than an exception.
            var taxList = taxes.ToList();
            // One timestamp is taken so every row in this batch carries the same CachedAt.
            var now = DateTime.UtcNow;

            _logger.LogDebug(
                "Updating cached taxes for device {DeviceId}. Tax count: {TaxCount}",
                deviceId, taxList.Count);

            // Convert TaxRate to ApplicableTax entities
            // ValidFrom/ValidTo: Use tax.ValidFrom/ValidTo as provided by FDMS (null if not provided)
            var cachedTaxes = taxList.Select(tax => new ApplicableTax
            {
                DeviceId = deviceId,
                TaxId = tax.TaxId,
                TaxName = tax.TaxName,
                TaxPercent = tax.TaxPercent,
                ValidFrom = tax.ValidFrom, // Use FDMS-provided validity dates (or null if not provided)
                ValidTo = tax.ValidTo, // Use FDMS-provided validity dates (or null if not provided)
                CachedAt = now
            }).ToList();

            // An empty input still reaches the store as an empty list; this method does not skip
            // it.
            await _stateStore.SaveTaxesAsync(deviceId, cachedTaxes, cancellationToken);

            _logger.LogInformation(
                "Successfully cached {TaxCount} taxes for device {DeviceId}",
                taxList.Count, deviceId);

            return true;
        }
        catch (Exception ex)
        {
            // The catch takes every exception, including cancellation, so callers always get a
            // Result and never see a throw from this method.
            _logger.LogError(ex,
                "Failed to cache taxes for device {DeviceId}",
                deviceId);
            return Error.Unexpected($"Failed to cache taxes: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets all cached taxes for a device.
    /// </summary>
    public async Task<Result<IReadOnlyList<ApplicableTax>>> GetCachedTaxesAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var taxes = await _stateStore.GetTaxesAsync(deviceId, cancellationToken);

            // An empty cache is not an error: the caller gets an empty list and only a debug entry
            // is logged.
            if (taxes.Count == 0)
            {
                _logger.LogDebug("No cached taxes found for device {DeviceId}", deviceId);
            }

            // A new list is returned, so the caller gets its own list rather than the instance the
            // store returned.
            return taxes.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to retrieve cached taxes for device {DeviceId}",
                deviceId);
            return Error.Unexpected($"Failed to read cached taxes: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Resolves a TaxPercent to its corresponding TaxId using cached taxes.
    /// </summary>
    public async Task<Result<int?>> ResolveTaxIdAsync(
        int deviceId,
        decimal taxPercent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The percent is passed through as given, with no rounding.
            var taxId = await _stateStore.ResolveTaxIdAsync(deviceId, taxPercent, cancellationToken);

            if (taxId.HasValue)
            {
                _logger.LogDebug(
                    "Resolved TaxPercent {TaxPercent}% to TaxId {TaxId} for device {DeviceId}",
                    taxPercent, taxId, deviceId);
            }
            else
            {
                // Pass through as non-ZIMRA tax without throwing
                _logger.LogDebug(
                    "Tax rate {TaxPercent}% not found in cached configuration for device {DeviceId}. " +
                    "This tax will be excluded from ZIMRA reporting (non-ZIMRA tax).",
                    taxPercent, deviceId);
            }

            // A null TaxId is a successful result, not an error: the caller reports the line
            // without a tax id instead of failing. Only store exceptions produce an error result.
            return taxId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to resolve TaxId for TaxPercent {TaxPercent}% on device {DeviceId}",
                taxPercent, deviceId);
            return Error.Unexpected($"Failed to resolve tax ID: {ex.Message}", ex);
        }
    }
}
