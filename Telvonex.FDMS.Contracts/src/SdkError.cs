/*
 * Turns an exception thrown by an SDK operation into an error record that carries a category, the
 * message, retry guidance and the original exception. The record only holds data. FromException is
 * its only logic, and it picks the category by the exception's runtime type.
 */
using Telvonex.FDMS.Contracts.Exceptions;

namespace Telvonex.FDMS.Contracts;

/// <summary>
/// Wraps an operation failure so callers no longer need to inspect <see cref="SdkResult.IsSuccess"/>
/// separately from the <see cref="Exception"/> payload. Carries the exception (when available), a
/// machine-readable error type, and whether the operation is safe to retry.
/// </summary>
public sealed record SdkError(
    ZimraSdkErrorType ErrorType,
    string Message,
    RetryBehavior RetryBehavior,
    Exception? ThrownException = null)
{
    /// <summary>
    /// The first arm whose type matches wins. Only storage and transport exceptions keep their own
    /// RetryBehavior. Every other listed type is marked DoNotRetry. Any unlisted exception,
    /// including a plain Exception, falls to Unknown with RetryBehavior.Unknown. Example: a
    /// ZimraTransportException carrying some retry behavior becomes NetworkError with its message,
    /// that same behavior and the exception itself attached.
    /// </summary>
    internal static SdkError FromException(Exception ex) => ex switch
    {
        ZimraReceiptSubmissionFailedException rsf => new SdkError(
            ZimraSdkErrorType.ReceiptSubmissionFailed, rsf.Message, RetryBehavior.DoNotRetry, ex),
        ZimraConfigException configEx => new SdkError(
            ZimraSdkErrorType.ConfigurationError, configEx.Message, RetryBehavior.DoNotRetry, ex),
        ZimraStorageException storageEx => new SdkError(
            ZimraSdkErrorType.StorageError, storageEx.Message, storageEx.RetryBehavior, ex),
        ZimraFiscalDayException fdEx => new SdkError(
            ZimraSdkErrorType.FiscalDayError, fdEx.Message, RetryBehavior.DoNotRetry, ex),
        ZimraDeviceRegistrationException regEx => new SdkError(
            ZimraSdkErrorType.RegistrationError, regEx.Message, RetryBehavior.DoNotRetry, ex),
        ZimraTransportException netEx => new SdkError(
            ZimraSdkErrorType.NetworkError, netEx.Message, netEx.RetryBehavior, ex),
        ZimraReceiptValidationException => new SdkError(
            ZimraSdkErrorType.ReceiptValidationError, ex.Message, RetryBehavior.DoNotRetry, ex),
        ZimraSignatureException => new SdkError(
            ZimraSdkErrorType.SignatureError, ex.Message, RetryBehavior.DoNotRetry, ex),
        ZimraCertificateException => new SdkError(
            ZimraSdkErrorType.CertificateError, ex.Message, RetryBehavior.DoNotRetry, ex),
        ZimraOperationInProgressException => new SdkError(
            ZimraSdkErrorType.OperationInProgress, ex.Message, RetryBehavior.DoNotRetry, ex),
        ZimraDeviceNotConfiguredException => new SdkError(
            ZimraSdkErrorType.NotConfigured, ex.Message, RetryBehavior.DoNotRetry, ex),
        _ => new SdkError(
            ZimraSdkErrorType.Unknown, ex.Message, RetryBehavior.Unknown, ex),
    };
}
