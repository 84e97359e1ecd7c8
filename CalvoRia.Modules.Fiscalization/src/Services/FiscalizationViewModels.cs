/*
 * Immutable records carry fiscal-day, submission-queue and connectivity snapshots for display,
 * with clock skew derived from a health check.
 */
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;

namespace CalvoRia.Modules.Fiscalization.Services;

// ─────────────────────────────────────────────────────────────
// Server-side view of the fiscal day.
// ─────────────────────────────────────────────────────────────
public sealed record ServerFiscalDay(
    int FiscalDayNo,
    FiscalDayStatus Status,
    DateTime? OpenedAt,
    int ReceiptCount);

/// <summary>
/// The locally tracked day is keyed by calendar date; its day number may be null and its status is
/// plain text rather than the server enum.
/// </summary>
public sealed record LocalFiscalDay(
    DateOnly FiscalDate,
    int? FiscalDayNo,
    string Status,
    int RetryCount,
    string? LastError);

/// <summary>
/// Timestamps and the error list default to null, so a summary can carry counts alone.
/// </summary>
public sealed record QueueSummary(
    int Pending,
    int Processing,
    int Failed,
    int Completed,
    DateTime? OldestPendingAt = null,
    DateTime? LastSuccessAt = null,
    IReadOnlyList<QueuedReceiptError>? RecentErrors = null);

public sealed record QueuedReceiptError(
    DateTime QueuedAt,
    int Attempts,
    int? GlobalNo,
    int? FiscalDayNo,
    string Error,
    DateTime? NextRetryAt);

// ─────────────────────────────────────────────────────────────
// Connectivity
// ─────────────────────────────────────────────────────────────
public sealed record ServerCheck(
    long ResponseTimeMs,
    HealthStatus Health,
    bool IsSlow,
    DateTime? ServerTime,            // "now" reported by server, for clock sync
    DateTime CheckedAt)
{
    /// <summary>
    /// CheckedAt is compared as-is against server time converted to UTC, so CheckedAt should
    /// already be UTC; checked 12:00:05 against server 12:00:00 gives +5 seconds.
    /// </summary>
    public TimeSpan? ClockSkew => ServerTime.HasValue
        ? CheckedAt - ServerTime.Value.ToUniversalTime()
        : null;
}
