namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>
/// ZIMRA getfilestatus errorCode values.
/// </summary>
public enum FileProcessingError
{
    /// <summary>File is not valid (wrong format, invalid JSON).</summary>
    IncorrectFileFormat,
    /// <summary>File submitted for a fiscal day that is already closed.</summary>
    FileSentForClosedDay,
    /// <summary>Device signature in file is invalid.</summary>
    BadCertificateSignature,
    /// <summary>No receipts found in file.</summary>
    MissingReceipts,
    /// <summary>Some receipts failed validation.</summary>
    ReceiptsWithValidationErrors,
    /// <summary>Receipt counters don't match declared totals.</summary>
    CountersMismatch,
    /// <summary>File exceeded maximum waiting duration in queue.</summary>
    FileExceededAllowedWaitingTime
}
