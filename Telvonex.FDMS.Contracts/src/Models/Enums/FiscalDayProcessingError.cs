namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>
/// ZIMRA fiscalDayProcessingErrors values.
/// Reported in the getfilestatus response when a file is rejected.
/// </summary>
public enum FiscalDayProcessingError
{
    /// <summary>Device signature in file is invalid.</summary>
    BadCertificateSignature = 0,
    /// <summary>No receipts found in file.</summary>
    MissingReceipts = 1,
    /// <summary>Some receipts failed validation.</summary>
    ReceiptsWithValidationErrors = 2,
    /// <summary>Receipt counters don't match declared totals.</summary>
    CountersMismatch = 3
}
