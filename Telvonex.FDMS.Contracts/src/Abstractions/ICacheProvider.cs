using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Internal SDK cache for device configuration and certificate status.
/// Uses short TTLs (5-10 minutes) to balance freshness with performance.
/// Cache is invalidated on key events like certificate renewal or device registration.
/// </summary>
internal interface ICacheProvider
{
    /// <summary>
    /// Gets a cached value by key.
    /// </summary>
    /// <typeparam name="T">The cached value type.</typeparam>
    /// <param name="key">Cache key.</param>
    /// <returns>The cached value or null if not found/expired.</returns>
    T? Get<T>(string key) where T : class;

    /// <summary>
    /// Sets a cached value with expiration.
    /// </summary>
    /// <typeparam name="T">The value type.</typeparam>
    /// <param name="key">Cache key.</param>
    /// <param name="value">Value to cache.</param>
    /// <param name="ttl">Time-to-live for the cached value.</param>
    void Set<T>(string key, T value, TimeSpan ttl) where T : class;

    /// <summary>
    /// Removes a cached value.
    /// </summary>
    /// <param name="key">Cache key.</param>
    void Remove(string key);

    /// <summary>
    /// Removes all configuration and certificate cache entries for a device.
    /// </summary>
    /// <param name="deviceId">Device ID to invalidate.</param>
    void InvalidateDevice(int deviceId);

    /// <summary>
    /// Removes all cached entries.
    /// </summary>
    void Clear();
}
