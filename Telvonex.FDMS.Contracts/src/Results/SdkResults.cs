using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Results;

/// <summary>Counts of one outbox run.</summary>
public sealed record OutboxProcessResult(int Processed, int Succeeded, int Failed);

/// <summary>A ZIMRA validation error reported with an accepted receipt; Red ones are blocking.</summary>
public sealed record ReceiptValidationIssue(string Code, string Color)
{
    public bool IsBlocking => string.Equals(Color, "Red", StringComparison.OrdinalIgnoreCase);
}

/// <summary>What ZIMRA answered to a submitted receipt.</summary>
public sealed record SubmissionResult(
    long receiptId,
    DateTime serverDate,
    string receiptQrCode,
    int receiptCounter,
    int receiptGlobalNo,
    string receiptServerSignature)
{
    public long ReceiptId => receiptId;
    public DateTime ServerDate => serverDate;
    public string ReceiptQrCode => receiptQrCode;
    public int ReceiptCounter => receiptCounter;
    public int ReceiptGlobalNo => receiptGlobalNo;
    public string ReceiptServerSignature => receiptServerSignature;

    public IReadOnlyList<ReceiptValidationIssue> ValidationIssues { get; init; } = [];

    /// <summary>Blocking when any issue is Red, Warning when there are only other issues.</summary>
    public ReceiptValidationSeverity ValidationSeverity =>
        ValidationIssues.Any(i => i.IsBlocking) ? ReceiptValidationSeverity.Blocking
        : ValidationIssues.Count > 0 ? ReceiptValidationSeverity.Warning
        : ReceiptValidationSeverity.None;
}

/// <summary>A batch file submitted with SubmitFile and its processing state.</summary>
public sealed record BatchSubmissionResult(string batchId, DateTime submittedAt, BatchStatus status)
{
    public string BatchId => batchId;
    public DateTime SubmittedAt => submittedAt;
    public BatchStatus Status => status;
}

/// <summary>Device status from FDMS, joined with the local counters.</summary>
public sealed record DeviceStatusResult(
    int DeviceId,
    DeviceOperatingMode OperatingMode,
    DateTime CertificateValidTill,
    int LastFiscalDayNo,
    FiscalDayStatus FiscalDayStatus,
    int LastReceiptGlobalNo);

/// <summary>Ping outcome; IsOnline/ServerTime/RoundTripTimeMs are the names the health check reads.</summary>
public sealed record PingResult(bool Success, DateTime ServerTimestamp, long LatencyMs)
{
    public bool IsOnline => Success;
    public DateTime ServerTime => ServerTimestamp;
    public long RoundTripTimeMs => LatencyMs;
}
