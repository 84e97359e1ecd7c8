/*
 * Wraps the fiscal gateway's HTTP API: the Public/v1 calls for taxpayer verification, device
 * registration and the server certificate go through the client passed as publicClient, and every
 * Device/v1 call goes through authenticatedClient. Each operation logs, builds a relative path by
 * putting the device id into a {deviceID} placeholder, and sends either a GET or a JSON POST using
 * the shared serializer options. The response then goes to ProcessResponseAsync, which returns the
 * deserialized body on a 2xx status; on any other status HandleErrorAsync parses the body as
 * ProblemDetails and throws ZimraApiException. SubmitReceiptAsync first runs the injected receipt
 * validator and throws ZimraValidationException before any request is sent. SubmitFileAsync posts
 * its payload as plain text instead of JSON. The class keeps no mutable state beyond its injected
 * dependencies and the static options.
 */
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Exceptions;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;
using Telvonex.FDMS.Contracts.Serialization;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Services;

/// <summary>
/// Implements the ZIMRA Fiscal Gateway API client contract.
/// This class orchestrates HTTP communication with the ZIMRA FDMS API.
/// </summary>
internal class ZimraFiscalGatewayClient : IZimraFiscalGatewayClient
{
    /// <summary>
    /// Carries every Device/v1 request. Endpoints here are relative paths, so this client needs a
    /// BaseAddress, or HttpClient throws InvalidOperationException on send.
    /// </summary>
    private readonly HttpClient _authenticatedClient;
    private readonly ILogger<ZimraFiscalGatewayClient> _logger;
    /// <summary>
    /// Carries only the Public/v1 requests: VerifyTaxpayerInformation, RegisterDevice and
    /// GetServerCertificate.
    /// </summary>
    private readonly HttpClient _publicClient;
    /// <summary>
    /// Only SubmitReceiptAsync consults this, and it does so before contacting the API.
    /// </summary>
    private readonly IReceiptValidator _receiptValidator;

    /// <summary>
    /// Static, so every instance shares it. It is used to serialize JSON request bodies and to read
    /// both success and error bodies. Property matching ignores case, enums travel as their names,
    /// and dates go through ZimraDateTimeConverter.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter(),
            new ZimraDateTimeConverter()
        }
    };

    /// <summary>
    /// Stores the dependencies without null checks, so a null argument only fails when the member
    /// is first used.
    /// </summary>
    public ZimraFiscalGatewayClient(
        HttpClient publicClient,
        HttpClient authenticatedClient,
        ILogger<ZimraFiscalGatewayClient> logger,
        IReceiptValidator receiptValidator)
    {
        _authenticatedClient = authenticatedClient;
        _logger = logger;
        _publicClient = publicClient;
        _receiptValidator = receiptValidator;
    }

    public async Task<VerifyTaxpayerInformationResponse> VerifyTaxpayerInformationAsync(
        int deviceId,
        VerifyTaxpayerInformationRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Verifying taxpayer information for DeviceId {DeviceId}.", deviceId);

        // Replace swaps the placeholder for the id, so deviceId 321 gives
        // "Public/v1/321/VerifyTaxpayerInformation". The path has no leading slash, so it resolves
        // under BaseAddress; if BaseAddress lacks a trailing slash, its last segment is replaced.
        var endpoint = "Public/v1/{deviceID}/VerifyTaxpayerInformation".Replace("{deviceID}", deviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _publicClient.BaseAddress, endpoint);
        // PostAsJsonAsync serializes the request with _jsonOptions and sends it as
        // application/json.
        var response = await _publicClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<VerifyTaxpayerInformationResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(
        int deviceId,
        RegisterDeviceRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Registering new device with DeviceId {DeviceId}.", deviceId);

        var endpoint = "Public/v1/{deviceID}/RegisterDevice".Replace("{deviceID}", deviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _publicClient.BaseAddress, endpoint);
        var response = await _publicClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<RegisterDeviceResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<GetServerCertificateResponse> GetServerCertificateAsync(
        string? thumbprint = null,
        CancellationToken cancellationToken = default)
    {
        // "Latest" appears only in the log for a null thumbprint; the request itself gets no query
        // in that case.
        _logger.LogInformation("Retrieving server certificate. Thumbprint: {Thumbprint}", thumbprint ?? "Latest");
        var endpoint = "Public/v1/GetServerCertificate";

        // A null or empty thumbprint leaves the query off. Any other value is escaped, so "A B" is
        // sent as "?thumbprint=A%20B".
        if (!string.IsNullOrEmpty(thumbprint))
        {
            endpoint += $"?thumbprint={Uri.EscapeDataString(thumbprint)}";
        }

        _logger.LogDebug("Calling ZIMRA API: GET {BaseUrl}{Endpoint}", _publicClient.BaseAddress, endpoint);
        var response = await _publicClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);

        return await ProcessResponseAsync<GetServerCertificateResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SubmitReceiptResponse> SubmitReceiptAsync(
        SubmitReceiptRequest request,
        CancellationToken cancellationToken = default)
    {
        // Reads request.Receipt before validation, so a null Receipt throws here, before the
        // validator runs.
        _logger.LogInformation(
            "Attempting to submit receipt with GlobalNo {GlobalNo} for DeviceId {DeviceId}.",
            request.Receipt.ReceiptGlobalNo, request.DeviceId);

        // Validate receipt before submission
        var validationResult = await _receiptValidator.ValidateAsync(request.Receipt);

        // A failed validation throws before any HTTP call, so no request reaches the server for an
        // invalid receipt.
        if (!validationResult.IsValid)
        {
            // Log validation errors
            _logger.LogWarning(
                "Client-side validation failed for receipt with GlobalNo {GlobalNo}.",
                request.Receipt.ReceiptGlobalNo);

            // Throw validation exception with detailed errors
            throw new ZimraValidationException(validationResult.Errors);
        }

        _logger.LogDebug(
            "Receipt for GlobalNo {GlobalNo} passed client-side validation. Submitting to API.",
            request.Receipt.ReceiptGlobalNo);

        // Proceed with API submission
        var endpoint = $"Device/v1/{{deviceID}}/SubmitReceipt".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // On a non-2xx status ProcessResponseAsync throws, so the debug log below only ever
        // records success codes.
        var result = await ProcessResponseAsync<SubmitReceiptResponse>(response, cancellationToken).ConfigureAwait(false);

        // A null ValidationErrors list is logged as a count of 0.
        _logger.LogDebug(
            "ZIMRA returned {StatusCode} for receipt submission, DeviceId {DeviceId}, FDMS ReceiptId {ReceiptId}, validationErrors: {ValidationErrorCount}.",
            (int)response.StatusCode, request.DeviceId, result.ReceiptId, result.ValidationErrors?.Count ?? 0);

        return result;
    }

    public async Task<IssueCertificateResponse> IssueCertificateAsync(
        IssueCertificateRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Requesting new certificate for DeviceId {DeviceId}.", request.DeviceId);

        // In the interpolated string the doubled braces produce a literal {deviceID}, which
        // Replace then substitutes; for DeviceId 7 this gives "Device/v1/7/IssueCertificate".
        var endpoint = $"Device/v1/{{deviceID}}/IssueCertificate".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<IssueCertificateResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a bodiless GET, so _jsonOptions is used only to read the reply.
    /// </summary>
    public async Task<GetConfigResponse> GetConfigAsync(int deviceId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching configuration for DeviceId {DeviceId}.", deviceId);

        var endpoint = $"Device/v1/{{deviceID}}/GetConfig".Replace("{deviceID}", deviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: GET {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);

        return await ProcessResponseAsync<GetConfigResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<GetStatusResponse> GetStatusAsync(int deviceId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching status for DeviceId {DeviceId}.", deviceId);

        // Same path pattern as GetConfigAsync, ending in GetStatus.
        var endpoint = $"Device/v1/{{deviceID}}/GetStatus".Replace("{deviceID}", deviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: GET {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);

        return await ProcessResponseAsync<GetStatusResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OpenDayResponse> OpenDayAsync(OpenDayRequest request, CancellationToken cancellationToken = default)
    {
        // FiscalDayNo is nullable here. GetValueOrDefault makes a null day show as 0 in the log,
        // while the request is still serialized with the null value.
        _logger.LogInformation("Opening fiscal day {DayNo} for DeviceId {DeviceId}.", request.FiscalDayNo.GetValueOrDefault(),
            request.DeviceId);

        var endpoint = $"Device/v1/{{deviceID}}/OpenDay".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<OpenDayResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CloseDayResponse> CloseDayAsync(CloseDayRequest request, CancellationToken cancellationToken = default)
    {
        // CloseDayRequest.FiscalDayNo is logged as it is, without GetValueOrDefault.
        _logger.LogInformation("Closing fiscal day {DayNo} for DeviceId {DeviceId}.", request.FiscalDayNo, request.DeviceId);

        var endpoint = $"Device/v1/{{deviceID}}/CloseDay".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<CloseDayResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SubmitFileResponse> SubmitFileAsync(
        SubmitFileRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Submitting offline fiscal file for DeviceId {DeviceId}, FiscalDayNo {FiscalDayNo}, Sequence {Sequence}.",
            request.DeviceId, request.FiscalDayNo, request.FileSequenceNo);

        var endpoint = $"Device/v1/{{deviceID}}/SubmitFile".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);

        // The API endpoint accepts the raw Base64 string as the body with a text/plain content type.
        var content = new StringContent(request.FileContentBase64, Encoding.UTF8, "text/plain");
        // Sends a StringContent body, so the content type is "text/plain; charset=utf-8" and
        // _jsonOptions is not applied to the request.
        var response = await _authenticatedClient.PostAsync(endpoint, content, cancellationToken)
            .ConfigureAwait(false);

        // Only the response is parsed as JSON; the success log below is reached only when no
        // exception was thrown.
        var result = await ProcessResponseAsync<SubmitFileResponse>(response, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Successfully submitted fiscal file. OperationId: {OperationId}.",
            result.OperationId);

        return result;
    }

    public async Task<GetFileStatusResponse> GetFileStatusAsync(
        GetFileStatusRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking file status for DeviceId {DeviceId}, OperationId {OperationId}.",
            request.DeviceId, request.OperationId);

        // The path segment is lower-case "getFileStatus", unlike the other device endpoints.
        var endpoint = $"Device/v1/{{deviceID}}/getFileStatus".Replace("{deviceID}", request.DeviceId.ToString());
        // OperationId is percent-escaped into the query; a null OperationId makes
        // Uri.EscapeDataString throw ArgumentNullException before any request is made.
        endpoint += $"?operationId={Uri.EscapeDataString(request.OperationId)}";

        _logger.LogDebug("Calling ZIMRA API: GET {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);

        return await ProcessResponseAsync<GetFileStatusResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a device ping to ZIMRA.
    /// </summary>
    public async Task<PingResponse> PingAsync(PingRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Sending ping for DeviceId {DeviceId}.", request.DeviceId);

        // Same path pattern as the other device calls, ending in "ping"; the request object is
        // also sent as the JSON body.
        var endpoint = $"Device/v1/{{deviceID}}/ping".Replace("{deviceID}", request.DeviceId.ToString());
        _logger.LogDebug("Calling ZIMRA API: POST {BaseUrl}{Endpoint}", _authenticatedClient.BaseAddress, endpoint);
        var response = await _authenticatedClient.PostAsJsonAsync(endpoint, request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        return await ProcessResponseAsync<PingResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Processes the HTTP response from the ZIMRA API.
    /// </summary>
    /// <returns>The deserialized API response object.</returns>
    /// <exception cref="ZimraApiException">Thrown if the API returns a non-successful status code.</exception>
    private async Task<T> ProcessResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // IsSuccessStatusCode covers 200 through 299; every other status, redirects included,
        // takes the error path.
        if (response.IsSuccessStatusCode)
        {
            // The ! only silences the nullable warning: a body that is literally JSON null returns
            // null to the caller, and a body that does not match T makes the deserializer throw.
            return (await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken).ConfigureAwait(false))!;
        }

        // HandleErrorAsync always ends by throwing, so the default value below is never returned.
        await HandleErrorAsync(response, cancellationToken).ConfigureAwait(false);
        return default!; // Unreachable, but satisfies compiler
    }

    /// <summary>
    /// Parses an error response from ZIMRA and throws a detailed exception.
    /// </summary>
    /// <param name="response">The failed HTTP response.</param>
    /// <exception cref="ZimraApiException">Always thrown with detailed error information.</exception>
    private async Task HandleErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The whole error body is buffered as a string so it can be logged raw and then parsed.
        var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // The raw body is logged at warning level before parsing, so it is kept even when it is
        // not valid ProblemDetails JSON.
        _logger.LogWarning(
            "Raw ZIMRA API error response - Status: {Status}, ContentType: {ContentType}, Body: '{Body}', BodyLength: {Length}",
            response.StatusCode, response.Content.Headers.ContentType, errorContent, errorContent.Length);

        // Stays null for an empty or whitespace body, or for a parse failure, and every later step
        // falls back to generic text.
        ProblemDetails? problemDetails = null;
        // A parse failure is caught and logged rather than rethrown, so the caller still gets a
        // ZimraApiException and not a JsonException.
        try
        {
            if (!string.IsNullOrWhiteSpace(errorContent))
            {
                problemDetails = JsonSerializer.Deserialize<ProblemDetails>(errorContent, _jsonOptions);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize error response body from ZIMRA API.");
        }

        // Build up the detailed exception message
        var messageBuilder = new StringBuilder(problemDetails?.Title ?? "An unknown API error occurred.");
        // For a Title of "Bad Request" and an ErrorCode of "E1", the message becomes "Bad Request
        // (Code: E1)".
        var errorCode = problemDetails?.ErrorCode;
        var validationErrors = string.Empty;

        if (!string.IsNullOrEmpty(errorCode))
        {
            messageBuilder.Append($" (Code: {errorCode})");
        }

        // This is where we consolidate the nested errors.
        var allErrors = problemDetails?.Errors;
        // Field errors take precedence; Detail is appended only when the Errors dictionary is null
        // or empty.
        if (allErrors != null && allErrors.Count > 0)
        {
            // Use LINQ's SelectMany to flatten the Dictionary<string, string[]> into a single list of strings.
            var errorMessages = allErrors.SelectMany(kvp =>
                    kvp.Value.Select(val => $"  - Field '{kvp.Key}': {val}"))
                .ToList();
            // Each value becomes its own line, so {"Total": ["must be positive", "mismatch"]}
            // yields two lines, each starting "  - Field 'Total':".
            validationErrors = string.Join(Environment.NewLine, errorMessages);
            // The leading "\n" and the trailing newline from AppendLine put the header on its own
            // line, directly above the list.
            messageBuilder.AppendLine("\nValidation Errors:");
            messageBuilder.Append(validationErrors);
        }
        else if (!string.IsNullOrEmpty(problemDetails?.Detail))
        {
            // Or append the generic detail message
            messageBuilder.Append($". Detail: {problemDetails.Detail}");
        }

        // The log below reuses the flattened field errors when there are any, otherwise Detail,
        // otherwise fixed fallback text.
        var finalMessage = messageBuilder.ToString();

        // Enhanced logging with error code and validation details
        _logger.LogError(
            "ZIMRA API returned a non-success status code. Status: {StatusCode}, ErrorCode: {ErrorCode}, Title: {Title}, Detail: {Detail}",
            response.StatusCode, errorCode ?? "N/A", problemDetails?.Title ?? "Unknown Error",
            validationErrors.Length > 0 ? validationErrors : problemDetails?.Detail ?? "No additional details");

        // The exception carries the composed message, the parsed ProblemDetails (which may be
        // null) and the HTTP status code, so callers can branch on any of them.
        throw new ZimraApiException(finalMessage, problemDetails, response.StatusCode);
    }
}
