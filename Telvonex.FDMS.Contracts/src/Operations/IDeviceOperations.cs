using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Device registration, configuration, status, and certificate management.
/// </summary>
public interface IDeviceOperations
{
    /// <summary>
    /// Look up taxpayer identity by serial number + activation key.
    /// ZIMRA fdmsverifytaxpayerinformation — does NOT register; use
    /// <see cref="Operations.IDeviceOperations.RegisterAsync"/> for that.
    /// </summary>
    Task<Result<TaxpayerInfo>> VerifyTaxpayerAsync(
        int deviceId,
        string activationKey,
        string deviceSerialNo,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Register a device with ZIMRA. Activation key is sent as HTTP header;
    /// certificate request is Base64-wrapped.
    /// </summary>
    Task<Result<DeviceRegistration>> RegisterAsync(
        int deviceId,
        string activationKey,
        string fiscalDeviceSerialNo,
        CancellationToken cancellationToken = default);

    /// <summary>Live fetch of device configuration from ZIMRA.</summary>
    Task<Result<DeviceConfig>> GetConfigAsync(
        int deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Cache-first config lookup: checks SQLite, falls back to server.</summary>
    Task<CachedDeviceConfig?> GetCachedConfigAsync(
        int deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Fetches device status from FDMS.</summary>
    Task<Result<Results.DeviceStatusResult>> GetStatusAsync(
        int deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Request a certificate renewal.</summary>
    Task<Result<CertificateRenewal>> RenewCertificateAsync(
        int deviceId,
        string deviceSerialNo,
        CancellationToken cancellationToken = default);

    /// <summary>Check certificate expiry.</summary>
    Task<Result<CertificateValidityStatus>> CheckCertificateValidityAsync(
        int deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the FDMS server certificate; the thumbprint is optional and may be null.
    /// </summary>
    Task<Result<ServerCertificateResult>> GetServerCertificateAsync(
        string? thumbprint = null,
        CancellationToken cancellationToken = default);
}
