namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Information about a recurring job
/// </summary>
public class RecurringJobInfo
{
    public string JobId { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string CronExpression { get; set; } = string.Empty;
    public DateTimeOffset? NextExecution { get; set; }
    public DateTimeOffset? LastExecution { get; set; }
    public string? LastExecutionStatus { get; set; }
    public string? TimeZone { get; set; }

    /// <summary>
    /// Resolves the display timezone for this job.
    /// Returns the specified IANA/Windows timezone, or local server time if unset/invalid.
    /// </summary>
    public TimeZoneInfo ResolveTimeZone()
    {
        // A missing or blank zone falls back to the server's local zone without attempting a
        // lookup.
        if (string.IsNullOrWhiteSpace(TimeZone))
            return TimeZoneInfo.Local;

        // An unknown or corrupt zone ID is caught and also falls back to local time, so display
        // never throws for these two cases.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(TimeZone);
        }
        catch (TimeZoneNotFoundException) { }
        catch (InvalidTimeZoneException) { }

        return TimeZoneInfo.Local;
    }
    public string? LastJobId { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Compares against the current UTC time on each read, so the result changes as time passes
    /// even though nothing else is modified.
    /// </summary>
    public bool IsOverdue => NextExecution.HasValue && NextExecution.Value < DateTimeOffset.UtcNow;
}
