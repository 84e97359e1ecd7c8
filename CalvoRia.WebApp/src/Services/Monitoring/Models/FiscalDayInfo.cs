/*
 * Holds one fiscal day's statistics, keeping open and close times as nullable Unix millisecond
 * timestamps and surfacing them as computed DateTimeOffset values.
 */
using CalvoRia.SharedKernel.Extensions;

namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
///     Represents a fiscal day with transaction statistics
/// </summary>
public class FiscalDayInfo
{
    public DateOnly FiscalDate { get; set; }
    public int? FdmsDayNumber { get; set; }
    public string Status { get; set; } = string.Empty;
    public int TransactionCount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TotalVat { get; set; } // Total VAT amount
    public int RetryCount { get; set; }
    public string? LastErrorMessage { get; set; }
    public long? OpenedAtTimestamp { get; set; }
    /// <summary>
    /// Read-only and recomputed from OpenedAtTimestamp on every access, so set the timestamp to
    /// change it.
    /// </summary>
    public DateTimeOffset? OpenedAt => OpenedAtTimestamp.FromUnixTimeMilliseconds();
    public long? ClosedAtTimestamp { get; set; }
    /// <summary>
    /// Follows the same pattern for the close time, so set ClosedAtTimestamp to change it.
    /// </summary>
    public DateTimeOffset? ClosedAt => ClosedAtTimestamp.FromUnixTimeMilliseconds();
}
