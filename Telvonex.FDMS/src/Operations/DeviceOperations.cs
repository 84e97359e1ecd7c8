/*
 * Wraps the fiscal gateway's device calls (taxpayer verification, registration, config, status,
 * certificate renewal and validity, and server certificate lookup) into Result values, and turns
 * any exception into an API error with a per-operation code. Verification, registration and
 * server-certificate lookup use the device-independent client from _publicClientResolver, while
 * config, status and renewal use a per-device client from _clientResolver. Registration and
 * renewal share GenerateCsr: a fresh 2048-bit RSA key signs a CSR, the CSR goes to the gateway,
 * and the private key PEM is returned alongside the issued certificate. GetConfigAsync writes
 * counter, QR URL, tax and config caches, and CheckCertificateValidityAsync builds on it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using Telvonex.FDMS.Services;
using Microsoft.Extensions.Logging;
using CertificateStatus = Telvonex.FDMS.Contracts.Operations.CertificateStatus;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Gateway clients are resolved inside each gateway-calling method rather than stored, so every
/// call gets whatever client the resolver yields at that moment.
/// </summary>
internal sealed class DeviceOperations : IDeviceOperations
{
    private readonly ICounterManager _counterManager;
    private readonly ITaxConfigurationService _taxConfigurationService;
    /// <summary>
    /// Yields the gateway client for a given device id; used by config, status and renewal calls.
    /// </summary>
    private readonly Func<int, IZimraFiscalGatewayClient> _clientResolver;
    /// <summary>
    /// Yields a client not tied to any device id; used by verification, registration and server
    /// certificate lookup.
    /// </summary>
    private readonly Func<IZimraFiscalGatewayClient> _publicClientResolver;
    private readonly ILogger<DeviceOperations> _logger;

    public DeviceOperations(
        IZimraFiscalGatewayClientFactory clientFactory,
        ICounterManager counterManager,
        ITaxConfigurationService taxConfigurationService,
        Func<int, IZimraFiscalGatewayClient> clientResolver,
        Func<IZimraFiscalGatewayClient> publicClientResolver,
        ILogger<DeviceOperations> logger)
    {
        _counterManager = counterManager;
        _taxConfigurationService = taxConfigurationService;
        _clientResolver = clientResolver;
        _publicClientResolver = publicClientResolver;
        _logger = logger;
    }

    public async Task<Result<TaxpayerInfo>> VerifyTaxpayerAsync(
        int deviceId, string activationKey, string deviceSerialNo,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Verifying taxpayer for device {DeviceId}", deviceId);

            // Verification uses the public client
            var client = _publicClientResolver();
            var request = new Contracts.Models.Requests.VerifyTaxpayerInformationRequest
            {
                ActivationKey = activationKey,
                DeviceSerialNo = deviceSerialNo
            };

            // Any gateway failure throws here and lands in the catch, which returns VERIFY_FAILED
            // carrying the exception message.
            var response = await client.VerifyTaxpayerInformationAsync(deviceId, request, cancellationToken);

            return new TaxpayerInfo(
                response.TaxPayerName,
                response.TaxPayerTIN,
                response.VatNumber,
                response.DeviceBranchName,
                response.DeviceBranchAddress);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify taxpayer for device {DeviceId}", deviceId);
            return Error.Api("VERIFY_FAILED", $"Failed to verify taxpayer: {ex.Message}");
        }
    }

    public async Task<Result<DeviceRegistration>> RegisterAsync(
        int deviceId, string activationKey, string deviceSerialNo,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Registering device {DeviceId}", deviceId);

            // A new key pair is created for each registration; the using disposes it when the
            // method returns, after its private key has already been exported as PEM text.
            using var rsa = RSA.Create(2048);
            var csrPem = GenerateCsr(rsa, deviceId, deviceSerialNo);
            // Only the CSR is sent to the gateway; the private key PEM stays local and is handed
            // back to the caller inside DeviceRegistration.
            var privateKeyPem = rsa.ExportRSAPrivateKeyPem();

            _logger.LogDebug("Generated CSR for device {DeviceId}", deviceId);

            var client = _publicClientResolver();
            var request = new Contracts.Models.Requests.RegisterDeviceRequest
            {
                ActivationKey = activationKey,
                CertificateRequest = csrPem
            };

            var response = await client.RegisterDeviceAsync(deviceId, request, cancellationToken);

            // Initialize counter state
            var initResult = await _counterManager.InitializeDeviceAsync(deviceId, cancellationToken);
            // A failed counter initialisation does not fail the registration, which has already
            // succeeded on the gateway; it is only logged. An exception thrown by
            // InitializeDeviceAsync, by contrast, reaches the outer catch and yields
            // REGISTRATION_FAILED.
            if (initResult.IsFailure)
            {
                _logger.LogWarning("Device registered but failed to initialize state: {Errors}",
                    string.Join(", ", initResult.Errors.Select(e => e.Message)));
            }

            // Extract certificate dates from the response PEM
            var certValidFrom = DateTime.UtcNow;
            // Fallback window used if the returned PEM can't be parsed: from now until one year
            // ahead.
            var certValidTo = DateTime.UtcNow.AddYears(1);
            
            try
            {
                // X509Certificate2 reports NotBefore and NotAfter in local time, so both are
                // converted to UTC to match the UTC fallbacks.
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(response.Certificate);
                certValidFrom = cert.NotBefore.ToUniversalTime();
                certValidTo = cert.NotAfter.ToUniversalTime();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not parse certificate dates, using defaults");
            }

            _logger.LogInformation("Device {DeviceId} registered successfully. Certificate valid until {ValidTo:yyyy-MM-dd}", 
                deviceId, certValidTo);

            return new DeviceRegistration(
                deviceId,
                response.Certificate,
                privateKeyPem,
                certValidFrom,
                certValidTo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register device {DeviceId}", deviceId);
            return Error.Api("REGISTRATION_FAILED", $"Failed to register device: {ex.Message}");
        }
    }

    public async Task<Result<DeviceConfig>> GetConfigAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting config for device {DeviceId}", deviceId);

            var client = _clientResolver(deviceId);
            // The gateway call comes first; if it throws, none of the caches below is written.
            var response = await client.GetConfigAsync(deviceId, cancellationToken);

            // Initialize device state if not exists
            var initResult = await _counterManager.InitializeDeviceAsync(deviceId, cancellationToken);
            // A failure here is only logged; the config is still built and returned.
            if (initResult.IsFailure)
            {
                _logger.LogWarning("Failed to ensure device state for {DeviceId}: {Errors}",
                    deviceId, string.Join(", ", initResult.Errors.Select(e => e.Message)));
            }

            // Cache QR code URL per device
            if (!string.IsNullOrEmpty(response.QrUrl))
            {
                // No update is made for a null or empty QR URL, and a failed update is only
                // logged.
                var cacheResult = await _counterManager.UpdateQrCodeBaseUrlAsync(deviceId, response.QrUrl, cancellationToken);
                if (cacheResult.IsFailure)
                {
                    _logger.LogWarning("Failed to cache QR URL for device {DeviceId}: {Errors}",
                        deviceId, string.Join(", ", cacheResult.Errors.Select(e => e.Message)));
                }
            }

            // Taxes are mapped from gateway fields only; the merge below may add PosTaxCode
            // values.
            var taxes = response.ApplicableTaxes.Select(t => new TaxRate(
                t.TaxId, t.TaxName, t.TaxPercent, t.TaxValidFrom, t.TaxValidTill)).ToList();

            // Persist applicable taxes.
            if (taxes.Count > 0)
            {
                // The PosTaxCode merge runs only when there are taxes and this write succeeded;
                // otherwise the returned list holds gateway values alone.
                var persistResult = await _taxConfigurationService.UpdateCachedTaxesAsync(
                    deviceId, taxes, cancellationToken);
                if (persistResult.IsFailure)
                {
                    _logger.LogWarning("Failed to cache applicable taxes for device {DeviceId}: {Errors}",
                        deviceId, string.Join(", ", persistResult.Errors.Select(e => e.Message)));
                }
                else
                {
                    // Merge the PosTaxCode we already had in cache.
                    var existingResult = await _taxConfigurationService.GetCachedTaxesAsync(deviceId, cancellationToken);
                    if (existingResult.IsSuccess)
                    {
                        // Keyed by TaxId, taking the first non-empty PosTaxCode for each id;
                        // GroupBy keeps ToDictionary from throwing on duplicate TaxIds. Example:
                        // cached entries (1,"A"), (1,"B"), (2,"") give {1: "A"}.
                        var codes = existingResult.Value
                            .Where(t => !string.IsNullOrEmpty(t.PosTaxCode))
                            .GroupBy(t => t.TaxId)
                            .ToDictionary(g => g.Key, g => g.First().PosTaxCode!);

                        // Each gateway tax with a matching TaxId gets that code through a record
                        // copy, and the others pass through unchanged. The merged list goes into
                        // the returned and cached config but is not written back through the tax
                        // service.
                        taxes = taxes
                            .Select(t => codes.TryGetValue(t.TaxId, out var code)
                                ? t with { PosTaxCode = code }
                                : t)
                            .ToList();
                    }
                }
            }

            // Branch contacts may be null, in which case both phone and email become null.
            var config = new DeviceConfig(
                taxes,
                response.DeviceOperatingMode,
                response.CertificateValidTill,
                response.QrUrl,
                new TaxpayerDetails(
                    response.TaxPayerName,
                    response.TaxPayerTIN,
                    response.VatNumber,
                    response.DeviceSerialNo,
                    response.DeviceBranchName,
                    response.DeviceBranchAddress,
                    response.DeviceBranchContacts?.PhoneNo,
                    response.DeviceBranchContacts?.Email),
                response.TaxPayerDayMaxHrs,
                response.TaxpayerDayEndNotificationHrs);

            // Persist device config and last-fetched timestamp.
            await _counterManager.UpdateDeviceConfigCacheAsync(
                deviceId, config, DateTime.UtcNow, cancellationToken);

            // The last-fetched timestamp stored with the config is taken at cache time, after all
            // the gateway and cache calls above.
            return config;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get config for device {DeviceId}", deviceId);
            return Error.Api("CONFIG_FAILED", $"Failed to get device config: {ex.Message}");
        }
    }

    public Task<CachedDeviceConfig?> GetCachedConfigAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        // A plain pass-through with no try/catch, so unlike the other methods any exception
        // reaches the caller, and the gateway is never contacted.
        return _counterManager.GetCachedConfigAsync(deviceId, cancellationToken);
    }

    public async Task<Result<DeviceStatusResult>> GetStatusAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting status for device {DeviceId}", deviceId);

            var client = _clientResolver(deviceId);
            // Fiscal day number and status come from the gateway, while the global number,
            // operating mode and certificate expiry come from local counter state.
            var response = await client.GetStatusAsync(deviceId, cancellationToken);
            var stateResult = await _counterManager.GetStateAsync(deviceId, cancellationToken);
            // When no state is available, the last global number is reported as 0.
            var lastFiscalisedGlobalNo = stateResult.IsSuccess ? stateResult.Value.LastReceiptGlobalNo : 0;
            // Without state or a stored mode, the mode is the enum value 0.
            var operatingMode = (Contracts.Models.Enums.DeviceOperatingMode)(stateResult.IsSuccess && stateResult.Value.OperatingMode.HasValue
                ? stateResult.Value.OperatingMode.Value
                : 0);
            // Without a stored date, a value one year from now is reported.
            var certificateValidTill = (stateResult.IsSuccess && stateResult.Value.CertificateValidTill.HasValue)
                ? stateResult.Value.CertificateValidTill.Value
                : DateTime.UtcNow.AddYears(1);

            // A null LastFiscalDayNo from the gateway becomes 0.
            return new DeviceStatusResult(
                deviceId,
                operatingMode,
                certificateValidTill,
                response.LastFiscalDayNo.GetValueOrDefault(),
                response.FiscalDayStatus,
                lastFiscalisedGlobalNo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get status for device {DeviceId}", deviceId);
            return Error.Api("STATUS_FAILED", $"Failed to get device status: {ex.Message}");
        }
    }

    public async Task<Result<CertificateRenewal>> RenewCertificateAsync(
        int deviceId,
        string deviceSerialNo,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Renewing certificate for device {DeviceId}", deviceId);

            // Same key and CSR steps as registration, but the request goes through the device's
            // own client; this method stores neither the new certificate nor the key.
            using var rsa = RSA.Create(2048);
            var csrPem = GenerateCsr(rsa, deviceId, deviceSerialNo);
            var privateKeyPem = rsa.ExportRSAPrivateKeyPem();

            var client = _clientResolver(deviceId);
            var request = new Contracts.Models.Requests.IssueCertificateRequest
            {
                DeviceId = deviceId,
                CertificateRequest = csrPem
            };

            // The response's OperationId is passed back alongside the certificate.
            var response = await client.IssueCertificateAsync(request, cancellationToken);

            // Extract certificate dates from the response PEM
            var certValidFrom = DateTime.UtcNow;
            // Same one-year fallback as in registration when the PEM can't be parsed.
            var certValidTo = DateTime.UtcNow.AddYears(1);
            
            try
            {
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(response.Certificate);
                certValidFrom = cert.NotBefore.ToUniversalTime();
                certValidTo = cert.NotAfter.ToUniversalTime();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not parse certificate dates, using defaults");
            }

            return new CertificateRenewal(
                response.Certificate,
                privateKeyPem,
                certValidFrom,
                certValidTo,
                response.OperationId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to renew certificate for device {DeviceId}", deviceId);
            return Error.Api("RENEWAL_FAILED", $"Failed to renew certificate: {ex.Message}");
        }
    }

    public async Task<Result<CertificateValidityStatus>> CheckCertificateValidityAsync(
        int deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Checking certificate validity for device {DeviceId}", deviceId);

            // Runs the full GetConfigAsync, so each check is a gateway call that also refreshes
            // the counter, QR, tax and config caches as a side effect.
            var configResult = await GetConfigAsync(deviceId, cancellationToken);
            if (configResult.IsFailure)
            {
                // Every exception inside GetConfigAsync is reported with the code API_CONFIG_FAILED,
                // so any network or server failure is turned into CERTIFICATE_NOT_CONFIGURED here,
                // not only a missing certificate.
                if (configResult.Errors.FirstOrDefault()?.Code == "API_CONFIG_FAILED")
                    return Error.Validation("CERTIFICATE_NOT_CONFIGURED",
                        $"No certificate configured for device {deviceId}");
                
                return Result.Failure<CertificateValidityStatus>(configResult.Errors);
            }

            var config = configResult.Value;
            var now = DateTime.UtcNow;
            // Only the expiry comes from config; the start is derived as exactly one year earlier
            // rather than read from the certificate.
            var validTo = config.CertificateValidTo;
            var validFrom = validTo.AddYears(-1);
            // The cast truncates toward zero: 30.9 days left gives 30 and ExpiringSoon, while 31.2
            // gives 31 and Valid. After expiry the value is zero or negative.
            var daysUntilExpiry = (int)(validTo - now).TotalDays;
            // Both bounds are inclusive.
            var isValid = now >= validFrom && now <= validTo;
            
            // Expired covers both a time after validTo and one before the derived validFrom.
            var status = isValid
                ? (daysUntilExpiry <= 30 ? CertificateStatus.ExpiringSoon : CertificateStatus.Valid)
                : CertificateStatus.Expired;

            return new CertificateValidityStatus(isValid, daysUntilExpiry, status, validFrom, validTo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check certificate validity for device {DeviceId}", deviceId);
            return Error.Api("CERTIFICATE_CHECK_FAILED", $"Failed to check certificate validity: {ex.Message}");
        }
    }

    /// <summary>
    /// Retrieves ZIMRA's server certificate used for QR code digital signature validation.
    /// </summary>
    public async Task<Result<ServerCertificateResult>> GetServerCertificateAsync(
        string? thumbprint = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null thumbprint is logged as Latest and passed to the gateway unchanged as null.
            _logger.LogDebug("Retrieving server certificate. Thumbprint: {Thumbprint}", thumbprint ?? "Latest");

            var client = _publicClientResolver();
            var response = await client.GetServerCertificateAsync(thumbprint, cancellationToken);

            // The certificate collection is wrapped read-only, and a missing valid-till date
            // becomes one year from now.
            return new ServerCertificateResult(
                response.Certificate.AsReadOnly(),
                response.CertificateValidTill ?? DateTime.UtcNow.AddYears(1));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve server certificate");
            return Error.Api("SERVER_CERTIFICATE_FAILED", $"Failed to retrieve server certificate: {ex.Message}");
        }
    }

    private static string GenerateCsr(RSA rsa, int deviceId, string deviceSerialNo)
    {
        // Zero-padded to 10 digits: device 123 with serial ABC gives CN=ZIMRA-ABC-0000000123.
        var deviceIdStr = deviceId.ToString().PadLeft(10, '0');
        var commonName = $"ZIMRA-{deviceSerialNo}-{deviceIdStr}";
        // Organisation, state and country are fixed; only the CN varies per device.
        var subjectName = $"CN={commonName}, O=Zimbabwe Revenue Authority, ST=Zimbabwe, C=ZW";

        var request = new CertificateRequest(
            new System.Security.Cryptography.X509Certificates.X500DistinguishedName(subjectName),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Produces a DER-encoded PKCS#10 request signed with the RSA key using SHA-256 and PKCS#1
        // v1.5 padding.
        var csrBytes = request.CreateSigningRequest();
        var base64 = Convert.ToBase64String(csrBytes);

        // Format as CSR PEM (64 chars per line)
        var pemBuilder = new System.Text.StringBuilder();
        pemBuilder.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
        // Splits the base64 text into 64-character lines: a 150-character string yields lines of
        // 64, 64 and 22.
        for (var i = 0; i < base64.Length; i += 64)
        {
            var line = base64.Substring(i, Math.Min(64, base64.Length - i));
            pemBuilder.AppendLine(line);
        }
        pemBuilder.AppendLine("-----END CERTIFICATE REQUEST-----");
        // AppendLine uses Environment.NewLine, so the PEM's line endings follow the host platform.
        return pemBuilder.ToString();
    }
}
