namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Represents a snapshot of the outbox queue health.
/// </summary>
public sealed record OutboxStatus(
    int Pending,
    int Failed,
    int Submitted,
    DateTime? LastSuccessAt);

/// <summary>
/// Represents a single outbox entry for monitoring purposes.
/// </summary>
public sealed record OutboxEntry(
    string Id,
    int DeviceId,
    string ReceiptJson,
    int RetryCount,
    DateTime? NextRetryAt,
    string? FailureReason,
    OutboxEntryStatus Status,
    long? ReceiptId = null,
    int? ReceiptGlobalNo = null,
    int? FiscalDayNo = null);
