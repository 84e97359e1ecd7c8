/*
 * Holds one device's registered tax rates for up to 30 minutes, refetching the device config
 * through a scoped SDK only on a miss. A lock-free read is tried first. On a miss, a one-slot
 * semaphore lets one refresher in at a time, and each rechecks the cache, so queued misses cause a
 * single device call. Invalidate empties the slot so the next GetAsync refetches.
 */
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Operations;
using ErrorOr;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
///   Device-backed <see cref="IDeviceTaxCatalog"/>: the device's <c>DeviceConfig</c> (its
///   <c>taxRates</c> array) — the registered tax set — cached for 30 minutes
///   and dropped by <see cref="Invalidate"/>.
/// </summary>
public sealed class DeviceTaxCatalog(
    IServiceScopeFactory scopeFactory,
    ILogger<DeviceTaxCatalog> logger) : IDeviceTaxCatalog
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<TaxRate>? _cached;
    private int _cachedDeviceId;
    private DateTimeOffset _cachedAt;

    public async Task<ErrorOr<IReadOnlyList<TaxRate>>> GetAsync(int deviceId, CancellationToken cancellationToken = default)
    {
        // Lock-free fast path for a warm cache.
        if (TryReadCache(deviceId, out var taxes))
            return ErrorOrFactory.From(taxes!);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked under the gate because an earlier waiter may already have refilled the
            // cache while this caller was queued.
            if (TryReadCache(deviceId, out taxes))
                return ErrorOrFactory.From(taxes!);

            using var scope = scopeFactory.CreateScope();
            var sdk = scope.ServiceProvider.GetRequiredService<IFdmsSdk>();

            var configResult = await sdk.Device.GetConfigAsync(deviceId, cancellationToken);
            if (configResult.IsFailure)
            {
                var reason = string.Join("; ", configResult.Errors.Select(e => e.Message));
                // A failed refresh falls back to the set held for this same device, even past its
                // lifetime; for any other device id the error is returned.
                if (_cached is not null && _cachedDeviceId == deviceId)
                {
                    logger.LogWarning("Could not refresh device tax configuration ({Error}); using the set cached at {CachedAt}", reason, _cachedAt);
                    return ErrorOrFactory.From(_cached);
                }

                return Error.Failure("Fdms.TaxConfigUnavailable", $"Could not read the device's registered taxes from ZIMRA: {reason}");
            }

            // A null rate array is stored as an empty list, so it still counts as a cache hit
            // until it expires.
            _cached = configResult.Value.TaxRates ?? [];
            _cachedDeviceId = deviceId;
            _cachedAt = DateTimeOffset.UtcNow;
            logger.LogInformation("Cached {Count} registered tax rate(s) for device {DeviceId}", _cached.Count, deviceId);
            return ErrorOrFactory.From(_cached);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Invalidate()
    {
        // Clearing _cached alone makes TryReadCache miss; _cachedAt is left as it is.
        _cached = null;
        _cachedDeviceId = 0;
    }

    private bool TryReadCache(int deviceId, out IReadOnlyList<TaxRate>? taxes)
    {
        taxes = _cached;
        // E.g. cached at 10:00 for device 5: a call for device 5 at 10:29 hits, while one at 10:30
        // or one for device 6 misses.
        return taxes is not null && _cachedDeviceId == deviceId && (DateTimeOffset.UtcNow - _cachedAt) < CacheLifetime;
    }
}
