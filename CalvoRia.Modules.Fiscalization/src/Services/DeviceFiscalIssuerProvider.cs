using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Operations;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Default <see cref="IFiscalIssuerProvider"/>: reads the configured device from the SDK and returns
/// its cached configuration. The cached configuration is the
/// taxpayer's last successfully-decrypted ZIMRA snapshot, refreshed whenever the device talks to
/// FDMS, so this works without a round-trip and without any client taxpayer table.
/// </summary>
internal sealed class DeviceFiscalIssuerProvider : IFiscalIssuerProvider
{
    private readonly IFdmsSdk _sdk;
    private readonly FdmsConfigurationService _configurationService;
    private readonly ILogger<DeviceFiscalIssuerProvider> _logger;

    public DeviceFiscalIssuerProvider(IFdmsSdk sdk, FdmsConfigurationService configurationService,
        ILogger<DeviceFiscalIssuerProvider> logger)
    {
        _sdk = sdk;
        _configurationService = configurationService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null instead of an error when the issuer cannot be identified; callers must handle
    /// null.
    /// </summary>
    public async Task<CachedDeviceConfig?> GetAsync(CancellationToken cancellationToken = default)
    {
        var fdmsConfigResult = _configurationService.GetFdmsConfiguration();
        // A configuration failure is logged as a warning, not thrown.
        if (fdmsConfigResult.IsError)
        {
            _logger.LogWarning("Cannot identify the issuing taxpayer for a receipt reprint: {Error}",
                fdmsConfigResult.FirstError.Description);
            return null;
        }

        // The SDK result is passed through unchanged, null included.
        return await _sdk.Device.GetCachedConfigAsync(fdmsConfigResult.Value.DeviceId, cancellationToken);
    }
}
