/*
 * Declares source-generated logging methods for fiscal-day, receipt-submission,
 * counter-reservation and signing events. Event ids are grouped in ranges: 1001–1002 for fiscal
 * days, 1101–1105 for receipts, 1201–1202 for counters and 1301 for signing. The LoggerMessage
 * generator supplies each partial body, which checks the log level before formatting anything.
 */
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS;

/// <summary>High-volume SDK log messages (compile-time LoggerMessage).</summary>
internal static partial class Log
{
    [LoggerMessage(1001, LogLevel.Information, "Fiscal day {FiscalDayNo} opened for device {DeviceId}")]
    public static partial void FiscalDayOpened(ILogger logger, int fiscalDayNo, int deviceId);

    [LoggerMessage(1002, LogLevel.Information, "Fiscal day {FiscalDayNo} closed for device {DeviceId}")]
    public static partial void FiscalDayClosed(ILogger logger, int fiscalDayNo, int deviceId);

    /// <summary>
    /// Both dates are logged so the refused date can be compared with the last submitted one.
    /// </summary>
    [LoggerMessage(1101, LogLevel.Warning, "Receipt {GlobalNo} for device {DeviceId} refused: date {ReceiptDate} is before last submitted {LastDate}")]
    public static partial void ReceiptRefusedAsBackdated(ILogger logger, int globalNo, int deviceId, DateTime receiptDate, DateTime lastDate);

    /// <summary>
    /// Logged at Error even though the server has given the receipt an id, while 1103 logs the same
    /// shape of message as a Warning.
    /// </summary>
    [LoggerMessage(1102, LogLevel.Error, "Receipt {GlobalNo} for device {DeviceId} stored by ZIMRA as {ReceiptId} with blocking validation errors: {Detail}")]
    public static partial void ReceiptAcceptedWithBlockingValidation(ILogger logger, int globalNo, int deviceId, long receiptId, string detail);

    [LoggerMessage(1103, LogLevel.Warning, "Receipt {GlobalNo} for device {DeviceId} submitted as {ReceiptId} with warnings: {Detail}")]
    public static partial void ReceiptSubmittedWithWarnings(ILogger logger, int globalNo, int deviceId, long receiptId, string detail);

    /// <summary>
    /// The QR code may be null.
    /// </summary>
    [LoggerMessage(1104, LogLevel.Information, "Receipt {GlobalNo} for device {DeviceId} submitted as {ReceiptId}, QR {QrCode}")]
    public static partial void ReceiptSubmitted(ILogger logger, int globalNo, int deviceId, long receiptId, string? qrCode);

    /// <summary>
    /// Because the exception is a parameter, the generator attaches it to the log entry instead of
    /// putting it in the message text.
    /// </summary>
    [LoggerMessage(1105, LogLevel.Error, "Receipt submission failed for device {DeviceId}")]
    public static partial void ReceiptSubmissionFailed(ILogger logger, Exception exception, int deviceId);

    /// <summary>
    /// Logged at Debug because it is written once per reservation attempt.
    /// </summary>
    [LoggerMessage(1201, LogLevel.Debug, "Reserved counter {Counter} / global {GlobalNo} for device {DeviceId} (attempt {Attempt})")]
    public static partial void CounterReserved(ILogger logger, int counter, int globalNo, int deviceId, int attempt);

    /// <summary>
    /// Retries is the count that was given up at.
    /// </summary>
    [LoggerMessage(1202, LogLevel.Error, "Counter reservation for device {DeviceId} gave up after {Retries} retries")]
    public static partial void CounterMaxRetriesExhausted(ILogger logger, int deviceId, int retries);

    [LoggerMessage(1301, LogLevel.Debug, "Signature generated for device {DeviceId}")]
    public static partial void SignatureGenerated(ILogger logger, int deviceId);
}
