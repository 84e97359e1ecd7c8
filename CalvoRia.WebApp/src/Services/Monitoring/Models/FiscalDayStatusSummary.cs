namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
///     Summary of fiscal day status for dashboard display
/// </summary>
public class FiscalDayStatusSummary
{
    /// <summary>
    /// Null when there is no current fiscal day to show.
    /// </summary>
    public FiscalDayInfo? CurrentDay { get; set; }
    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<FiscalDayInfo> RecentHistory { get; set; } = [];
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
