/*
 * Records one job run's outcome as a flat mutable model, with status kept as free text.
 */
namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Job execution information
/// </summary>
public class JobExecutionInfo
{
    public string JobId { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a run with no measured duration can hold no value instead of zero.
    /// </summary>
    public long? DurationMs { get; set; }
    public string? RecurringJobId { get; set; }
    public DateTimeOffset ExecutedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ExceptionDetails { get; set; }
}
