namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Device certificate management and registration operations.
/// </summary>
public interface IDeviceOperations
{
    /// <summary>
    /// Obtains a full taxpayer information object for a device from ZIMRA and returns the
    /// name from the gateway.
    /// <para>
    /// The caller is responsible for building the
    /// <see cref="Models.Requests.VerifyTaxpayerInformationRequest"/> with all of the
    /// taxpayer, contact, address, and certificate fields required by the ZIMRA API.
    /// </para>
    /// </summary>
    /// <param name="deviceId">FDMS device ID.</param>
    /// <param name="request">
    /// Full taxpayer verification request. Must include all non-nullable fields such as
    /// <c>DeviceModelName</c>, <c>DeviceModelVersion</c>, <c>DeviceSerialNo</c>,
    /// <c>TaxpayerName</c>, <c>TradeName</c>, <c>TaxPayerTIN</c>, <c>VatNumber</c>,
    /// <c>StreetNo</c>, <c>HouseNo</c>, <c>City</c>, <c>Province</c>, and <c>EmailAddress</c>.
    /// </param>
    Task<SdkResult<string>> VerifyTaxpayerInformationAsync(
        int deviceId,
        Models.Requests.VerifyTaxpayerInformationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a device using the activation key or by issuing a new client certificate.
    /// On success, the issued certificate is persisted to Azure Key Vault.
    /// </summary>
    Task<SdkResult<string>> RegisterAsync(
        int deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtains the FDMS server certificate chain.
    /// </summary>
    Task<SdkResult<string>> GetCertificateAsync(
        CancellationToken cancellationToken = default);
}
