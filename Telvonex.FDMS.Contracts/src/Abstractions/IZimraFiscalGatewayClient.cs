using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Models;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Resilient fiscal gateway to the server of ZIMRA.
///
/// "Send a request, get a response, and let the caller deal with the result."
/// This client wraps around low level HTTP semantics
/// </summary>
internal interface IZimraFiscalGatewayClient
{
    /// <summary>
    /// Sends the caller-built taxpayer verification request for the device and returns the
    /// gateway's parsed response. Transport-level failures are expected to surface as exceptions
    /// that SdkError.FromException maps to NetworkError with the exception's own retry behaviour.
    /// </summary>
    Task<VerifyTaxpayerInformationResponse> VerifyTaxpayerInformationAsync(int deviceId, VerifyTaxpayerInformationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a device with FDMS using a Certificate Signing Request (CSR).
    /// </summary>
    /// <param name="deviceId">Device ID to register.</param>
    /// <param name="request">Registration request with CSR and activation key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Registration response containing issued certificate.</returns>
    Task<RegisterDeviceResponse> RegisterDeviceAsync(
        int deviceId,
        RegisterDeviceRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the FDMS server certificate chain.
    /// <para>
    /// Pass a <paramref name="thumbprint"/> to verify against a certificate you already have
    /// locally — the server responds immediately with <c>304 Not Modified</c> when the
    /// fingerprint matches, so repeated calls cost almost nothing in bandwidth.
    /// </para>
    /// <para>
    /// In <b>any</b> environment, if the downloaded server certificate's thumbprint does not
    /// match the configured <see cref="Models.ZimraEnvironment"/>, the implementation throws a
    /// <see cref="System.Security.SecurityException"/> to prevent routing to the wrong FDMS.
    /// </para>
    /// </summary>
    /// <param name="thumbprint">
    /// Optional SHA-1 thumbprint of the locally held server certificate.
    /// When supplied and the fingerprint matches, the response contains
    /// <c>IsNotModified = true</c> and <c>Certificates = []</c>.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<GetServerCertificateResponse> GetServerCertificateAsync(
        string? thumbprint = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves device configuration and applicable taxes.
    /// </summary>
    /// <param name="deviceId">Device ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Configuration with applicable taxes and certificate expiry.</returns>
    Task<GetConfigResponse> GetConfigAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Submits a receipt to FDMS.
    /// </summary>
    /// <param name="request">Receipt submission request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Submission response with validation errors if any.</returns>
    Task<SubmitReceiptResponse> SubmitReceiptAsync(
        SubmitReceiptRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves device status and statistics.
    /// </summary>
    /// <param name="deviceId">Device ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Status response with counters and reconciliation state.</returns>
    Task<GetStatusResponse> GetStatusAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a new fiscal day on the device.
    /// Can only be called when status is FiscalDayClosed.
    /// </summary>
    /// <param name="request">Open day request with device info and optional certificates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Open day response with fiscal day number and valid taxes.</returns>
    Task<OpenDayResponse> OpenDayAsync(
        OpenDayRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the current fiscal day on the device.
    /// Requires signature of the fiscal day closure.
    /// </summary>
    /// <param name="request">Close day request with signature and counters.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Close day response. May return 202 Accepted with operation ID for async processing.</returns>
    Task<CloseDayResponse> CloseDayAsync(
        CloseDayRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Issue a new TLS Client Certificate for a device already in Production status.
    /// Authenticated by the device's existing mTLS certificate.
    /// </summary>
    Task<IssueCertificateResponse> IssueCertificateAsync(
        IssueCertificateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Submits a file to FDMS.
    /// </summary>
    /// <param name="request">File submission request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>File submission response.</returns>
    Task<SubmitFileResponse> SubmitFileAsync(
        SubmitFileRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the status of a submitted file.
    /// </summary>
    /// <param name="request">File status request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>File status response.</returns>
    Task<GetFileStatusResponse> GetFileStatusAsync(
        GetFileStatusRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a ping to verify connectivity with FDMS.
    /// </summary>
    /// <param name="request">Ping request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Ping response with timestamp.</returns>
    Task<PingResponse> PingAsync(
        PingRequest request,
        CancellationToken cancellationToken = default);
}
