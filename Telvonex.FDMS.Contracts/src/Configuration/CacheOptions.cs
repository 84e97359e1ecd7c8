namespace Telvonex.FDMS.Contracts.Configuration;

/// <summary>
/// Configuration options for the internal caching system.
/// </summary>
public sealed class CacheOptions
{
    /// <summary>
    /// Whether caching is enabled. When true, device configuration and certificates are cached.
    /// Default: true
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Time-to-live for cached device configuration.
    /// This determines how long configuration is cached before being re-fetched from ZIMRA API.
    /// Server state (counters) is always fetched from IFdmsStateStore, never cached.
    /// Default: 5 minutes
    /// </summary>
    public TimeSpan ConfigCacheTtl { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Time-to-live for cached server certificates.
    /// Certificates are typically long-lived, so this can be longer than config cache.
    /// Default: 1 hour
    /// </summary>
    public TimeSpan CertificateCacheTtl { get; set; } = TimeSpan.FromHours(1);
}
