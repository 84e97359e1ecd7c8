using Telvonex.FDMS.Contracts.Results;
using System.Net;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Exceptions;

/// <summary>
/// Carries ZIMRA's HTTP status together with the parsed error body, so callers can decide on retry
/// from both.
/// </summary>
public class ZimraApiException(
    string message,
    ProblemDetails? problemDetails,
    HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    /// <summary>
    /// Full RFC 7807 problem payload returned by ZIMRA, or <c>null</c> if the
    /// response body wasn't parseable. Exposes <c>status</c>, <c>errors</c>
    /// (per-field validation messages keyed by JSON path), and the error code.
    /// </summary>
    public ProblemDetails? ProblemDetails { get; } = problemDetails;

    /// <summary>
    /// Determines if the error is worth retrying.
    /// </summary>
    public bool IsRetryable()
    {
        // Any ZIMRA error code classified as transient is retryable
        // regardless of HTTP status.
        if (ZimraErrorCodes.IsTransientCode(ProblemDetails?.ErrorCode))
            return true;

        // 422 without an error code is treated as retryable.
        if (StatusCode == HttpStatusCode.UnprocessableEntity && string.IsNullOrEmpty(ProblemDetails?.ErrorCode))
            return true;

        // Checked only after the body-code rules, so a transient error code makes a retry even
        // under a 4xx status.
        return StatusCode switch
        {
            HttpStatusCode.RequestTimeout => true,
            HttpStatusCode.TooManyRequests => true,
            HttpStatusCode.InternalServerError => true,
            HttpStatusCode.BadGateway => true,
            HttpStatusCode.ServiceUnavailable => true,
            HttpStatusCode.GatewayTimeout => true,
            _ => false
        };
    }

    /// <summary>
    /// Determines if the error is transient (HTTP-level only — kept for callers
    /// that don't want to consult <see cref="IsRetryable"/>'s body-code branch).
    /// </summary>
    public bool IsTransient()
    {
        // A narrower set than IsRetryable: 408, 429 and 500 retry there but are not transient
        // here.
        return StatusCode switch
        {
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout => true,
            _ => false
        };
    }

    public bool IsClientError()
    {
        // Ranges are half-open; 400-499 counts as client error and 500-599 as server error, so the
        // two never overlap.
        int code = (int)StatusCode;
        return code >= 400 && code < 500;
    }

    public bool IsServerError()
    {
        int code = (int)StatusCode;
        return code >= 500 && code < 600;
    }
}

/// <summary>
/// RFC 7807 "Problem Details" payload returned by ZIMRA's FDMS API on
/// non-success responses (4xx/5xx). Keys are camelCase on the wire.
/// </summary>
public record ProblemDetails
{
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>HTTP status code mirrored in the body.</summary>
    [JsonPropertyName("status")]
    public int? Status { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    /// <summary>Machine-readable error code.</summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Per-field validation errors keyed by JSON path; <c>null</c> when absent.
    /// </summary>
    [JsonPropertyName("errors")]
    public IReadOnlyDictionary<string, string[]>? Errors { get; init; }
}
