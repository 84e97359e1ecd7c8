namespace Telvonex.FDMS.Services;

/// <summary>Snapshot of a device's local counters and cached identity, read from DeviceState.</summary>
internal sealed record CounterState(
    int DeviceId,
    int LastReceiptCounter,
    int LastReceiptGlobalNo,
    string? LastReceiptHash,
    int CurrentFiscalDayNo,
    DateTime? FiscalDayOpenedAt,
    int? OperatingMode,
    DateTime? CertificateValidTill,
    string? VatNumber,
    string? TaxpayerTin);
