using Telvonex.FDMS.Contracts.Results;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Maps the FDMS SDK's failure detail onto the module's <see cref="ErrorOr{T}"/> convention.
///
/// <para>
/// This is the one place that decides how each <see cref="ErrorCategory"/> reads at the
/// FiscalizationManager boundary.
/// </para>
/// </summary>
public static class SdkErrorMapper
{
    /// <summary>
    /// Converts an SDK failure into an <see cref="ErrorOr{T}"/> error.
    /// </summary>
    /// <param name="errors">The SDK outcome's <c>Errors</c> list. Only the first entry is mapped.</param>
    /// <param name="prefix">
    /// Namespaces the emitted code, e.g. "Fiscalization" or "Fiscalization.Sync". The SDK's
    /// error code is appended after the prefix without stripping anything.
    /// </param>
    public static ErrorOr.Error Map(IReadOnlyList<Telvonex.FDMS.Contracts.Results.Error> errors, string prefix)
    {
        // Only the first SDK error is kept; any later entries are dropped.
        var first = errors.Count > 0 ? errors[0] : null;

        if (first is null)
        {
            // A failed outcome should always have at least one error, but reporting this is
            // better than dying on it.
            return ErrorOr.Error.Failure($"{prefix}.UnknownError", "The operation failed but reported no error.");
        }

        // The SDK code is appended as it is, e.g. prefix "Fiscalization.Sync" with code
        // NOT_FOUND_DEVICE gives "Fiscalization.Sync.NOT_FOUND_DEVICE".
        var code = $"{prefix}.{first.Code}";

        // A blank message is replaced so that the description is never empty.
        var description = string.IsNullOrWhiteSpace(first.Message)
            ? $"The FDMS SDK reported {first.Code} with no detail."
            : first.Message;

        // The category is the part that actually drives the caller's decision, so it is mapped
        // deliberately rather than funnelled into one bucket.
        return first.Category switch
        {
            // Request validation and programming errors are things the device will not stop
            // happening by itself.
            ErrorCategory.Validation
                or ErrorCategory.Config
                => ErrorOr.Error.Validation(code, description),

            ErrorCategory.Concurrency
                => ErrorOr.Error.Conflict(code, description),

            // ZIMRA signals "no such resource" with an error code rather than an HTTP 404, so it
            // has to be recognised from the code text.
            _ when first.Code.StartsWith(NotFoundCodePrefix, StringComparison.Ordinal)
                => ErrorOr.Error.NotFound(code, description),

            _ => ErrorOr.Error.Failure(code, description)
        };
    }

    /// <summary>How ZIMRA encodes a missing resource, e.g. <c>NOT_FOUND_DEVICE</c>.</summary>
    private const string NotFoundCodePrefix = "NOT_FOUND_";
}
