using System.Net;

namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Carries an error's stable code, category and optional metadata. Retryability is derived from the
/// category and the metadata's "retryable" flag, so factories that build no metadata yield
/// non-retryable errors unless the category is Network.
/// </summary>
public sealed record Error(
    string Code,
    string Message,
    ErrorCategory Category = ErrorCategory.Unexpected,
    IReadOnlyDictionary<string, object>? Metadata = null)
{
    /// <summary>
    /// Whether the caller might succeed by retrying the same operation.
    /// An error is retryable when it is a transport-layer failure
    /// (network / timeout) or has been explicitly flagged via its
    /// <c>retryable</c> metadata entry. This lets callers distinguish
    /// transient faults from permanent rejections without parsing the
    /// human-readable message.
    /// </summary>
    public bool IsRetryable =>
        Category == ErrorCategory.Network ||
        Metadata?.TryGetValue("retryable", out var r) == true &&
        r is bool b && b;

    /// <summary>
    /// Maps a ZIMRA failure to an Error. The status code is always kept in metadata under
    /// "statusCode", and "retryable" is added only when the classification says so.
    /// </summary>
    public static Error FromZimra(
        string? zimraCode,
        int statusCode,
        string message)
    {
        // Resolve the error category, preferring the server-supplied
        // ZIMRA code. Without one the error is an API error, flagged
        // retryable when the status is 422 or a 5xx server error.
        ErrorCategory category;
        bool retryable;

        if (string.IsNullOrEmpty(zimraCode))
        {
            // Without a ZIMRA code, 422 counts as retryable, as in ZimraApiException.IsRetryable,
            // and so do 5xx server errors.
            retryable = statusCode == (int)HttpStatusCode.UnprocessableEntity
                || statusCode >= (int)HttpStatusCode.InternalServerError && statusCode <= 599;
            category = ErrorCategory.Api;
        }
        else
        {
            (category, retryable) = ZimraErrorCodes.Classify(zimraCode);
        }

        // Stable client-side code: prefer the server's, otherwise a
        // status-derived one.
        var code = !string.IsNullOrEmpty(zimraCode)
            ? zimraCode
            : $"API_ERROR_{statusCode}";

        var metadata = new Dictionary<string, object>
        {
            ["statusCode"] = statusCode
        };

        // The flag is omitted rather than set to false; IsRetryable treats a missing entry as not
        // retryable.
        if (retryable)
        {
            metadata["retryable"] = true;
        }

        return new(
            Code: code,
            Message: message,
            Category: category,
            Metadata: metadata);
    }

    public static Error Validation(
        string code,
        string message,
        IReadOnlyDictionary<string, object>? metadata = null)
    {
        // The prefix keeps validation codes apart from server codes. For example, "AMOUNT" becomes
        // "VALIDATION_AMOUNT".
        return new(
            "VALIDATION_" + code,
            message,
            ErrorCategory.Validation,
            metadata);
    }

    public static Error NotFound(string errorCode, string message)
    {
        // Not-found errors share the Api category, so they can only be told apart by their
        // "NOT_FOUND_" code prefix.
        return new(
            "NOT_FOUND_" + errorCode,
            message,
            Category: ErrorCategory.Api);
    }

    public static Error Api(
        string code,
        string message,
        IReadOnlyDictionary<string, object>? metadata = null)
    {
        return new(
            "API_" + code,
            message,
            Category: ErrorCategory.Api,
            Metadata: metadata);
    }

    public static Error Concurrency(string errorCode, string message)
    {
        return new(
            "CONCURRENCY_" + errorCode,
            message,
            Category: ErrorCategory.Concurrency);
    }

    public static Error Configuration(string code, string message)
    {
        return new(
            "CONFIG_" + code,
            message,
            Category: ErrorCategory.Config);
    }

    public static Error FiscalDay(string errorCode, string message)
    {
        return new(
            "FISCAL_DAY_" + errorCode,
            message,
            Category: ErrorCategory.FiscalDay);
    }

    public static Error Unexpected(
        string message,
        Exception? exception = null)
    {
        // Stores the exception's text rather than the object, so metadata holds only a string.
        // Metadata stays null when no exception is given.
        var metadata = exception is not null
            ? new Dictionary<string, object>
            {
                ["Exception"] = exception.ToString()
            }
            : null;

        return new(
            "UNEXPECTED_ERROR",
            message,
            Category: ErrorCategory.Unexpected,
            Metadata: metadata);
    }

    public static Error Network(string code, string message)
    {
        // The Network category alone makes this error retryable, without any metadata.
        return new(
            "NETWORK_" + code,
            message,
            Category: ErrorCategory.Network);
    }

    public static Error Certificate(string code, string message)
    {
        return new(
            "CERT_" + code,
            message,
            Category: ErrorCategory.Certificate);
    }

    public static Error Device(string code, string message)
    {
        return new(
            "DEVICE_" + code,
            message,
            Category: ErrorCategory.Device);
    }

    public static Error Receipt(string code, string message)
    {
        return new(
            "RECEIPT_" + code,
            message,
            Category: ErrorCategory.Receipt);
    }
}
