using Telvonex.FDMS.Contracts.Operations;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Cached access to the configured device's own config — the issuer profile
/// (taxpayer and branch details) printed on every receipt.
/// Returns null when the config is not available.
/// </summary>
public interface IFiscalIssuerProvider
{
    /// <summary>
    /// Callers must handle null, which means no config is available, rather than an error value.
    /// </summary>
    Task<CachedDeviceConfig?> GetAsync(CancellationToken cancellationToken = default);
}
