using ErrorOr;
using CalvoRia.SharedKernel.Contracts.Services;

namespace CalvoRia.SharedKernel.Errors;

/// <summary>
/// Codes are stable "Erp.*" strings and each factory fixes the ErrorOr error type, so callers can
/// branch on code or type instead of parsing descriptions.
/// </summary>
public static class ErpErrors
{
    public static Error ValidationFailed(string message)
        => Error.Validation("Erp.ValidationFailed", message);

    /// <summary>
    /// Conflict rather than Validation: the request is well formed, but the customer's current
    /// state rejects it.
    /// </summary>
    public static Error CustomerOnHold(string customerId)
        => Error.Conflict(
            code:        "Erp.CustomerOnHold",
            description: $"Customer '{customerId}' is on hold and cannot receive transactions.");

    public static Error TransactionNotFound(string transactionId)
        => Error.NotFound(
            code:        "Erp.TransactionNotFound",
            description: $"ERP transaction '{transactionId}' was not found.");

    public static Error TransactionCannotBePosted(string transactionId, string reason)
        => Error.Conflict(
            code:        "Erp.TransactionCannotBePosted",
            description: $"ERP transaction '{transactionId}' cannot be posted: {reason}");

    /// <summary>
    /// Failure, not Unexpected, so callers can tell a reachable-but-down ERP apart from an
    /// unclassified error.
    /// </summary>
    public static Error ServiceUnavailable(string message)
        => Error.Failure("Erp.ServiceUnavailable", message);
    public static Error UnexpectedError(string message)
        => Error.Unexpected("Erp.UnexpectedError", message);
}

/// <summary>
/// Carries the ErpHold through exception-based control flow where an ErrorOr result is not used.
/// </summary>
public sealed class ErpProviderHeldException : Exception
{
    public ErpProviderHeldException(ErpHold hold, Exception? innerException = null)
        : base(hold.ToString(), innerException) => Hold = hold;

    public ErpHold Hold { get; }
}

/// <summary>
/// Strongly typed errors for the FDMS service contract.
/// These define the business error taxonomy for the fiscalization subsystem
/// so Function Apps and orchestrators have a shared, unambiguous vocabulary
/// for interpreting failures — independent of the underlying provider.
/// </summary>
public static class FdmsErrors
{
    public static Error ValidationFailed(string message)
        => Error.Validation("Fdms.ValidationFailed", message);

    public static Error ServiceUnavailable(string message)
        => Error.Failure("Fdms.ServiceUnavailable", message);

    /// <summary>
    /// Includes the existing fiscal ID in the description so the duplicate can be traced without
    /// another lookup.
    /// </summary>
    public static Error TransactionAlreadyFiscalized(string transactionId, string existingFiscalId)
        => Error.Conflict(
            "Fdms.TransactionAlreadyFiscalized",
            $"Transaction '{transactionId}' is already fiscalized with Fiscal ID '{existingFiscalId}'.");

    public static Error UnexpectedError(string message)
        => Error.Unexpected("Fdms.UnexpectedError", message);
}

/// <summary>
/// Strongly typed errors for the Soltevik service contract.
///
/// Defining these explicitly is critical for orchestration resilience.
/// Every error has a deterministic meaning so Function Apps can decide
/// whether to retry automatically, queue for manual remediation,
/// or abort the workflow — without relying on error message strings.
/// </summary>
public static class SoltevikErrors
{
    public static Error PaymentNotFound(string paymentId)
        => Error.NotFound(
            code:        "Soltevik.PaymentNotFound",
            description: $"Soltevik payment '{paymentId}' was not found.");

    public static Error ValidationFailed(string message)
        => Error.Validation(
            code:        "Soltevik.ValidationFailed",
            description: message);

    public static Error PaymentUpdateFailed(string paymentId, string reason)
        => Error.Conflict(
            code:        "Soltevik.PaymentUpdateFailed",
            description: $"Soltevik payment '{paymentId}' cannot be updated: {reason}");

    public static Error ServiceUnavailable(string message)
        => Error.Failure(
            code:        "Soltevik.ServiceUnavailable",
            description: message);

    public static Error UnexpectedError(string message)
        => Error.Unexpected(
            code:        "Soltevik.UnexpectedError",
            description: message);

    /// <summary>
    /// A null existingKey is rendered as "unknown" rather than an empty value.
    /// </summary>
    public static Error FiscalizationConflict(string billNo, Guid ourKey, Guid? existingKey)
        => Error.Conflict(
            code: "Soltevik.FiscalizationConflict",
            description: $"Bill '{billNo}' already fiscalized by a different workflow. Our key: {ourKey}, existing key: {existingKey?.ToString() ?? "unknown"}.");
}
