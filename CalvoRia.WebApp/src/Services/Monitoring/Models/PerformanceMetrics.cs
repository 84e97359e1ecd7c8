/*
 * Defines a system-wide metric snapshot and a per-workflow-type one. All values are plain settable
 * properties, so no rate, average or percentile is computed here, and each Timestamp defaults to
 * the UTC construction time.
 */
namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// System-wide performance metrics
/// </summary>
public class SystemPerformanceMetrics
{
    public double HealthScore { get; set; }
    public int TotalWorkflows24h { get; set; }
    public int TotalFailures24h { get; set; }
    public double AverageProcessingTime24h { get; set; }
    public double UptimePercentage { get; set; }
    public int ActiveWorkflows { get; set; }
    public int PendingWorkflows { get; set; }
    public int StuckWorkflows { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Per-workflow type performance metrics
/// </summary>
public class WorkflowPerformanceMetrics
{
    public string WorkflowType { get; set; } = string.Empty;
    public int TotalProcessed { get; set; }
    public int TotalSuccessful { get; set; }
    public int TotalFailed { get; set; }
    public double AverageProcessingTimeMs { get; set; }
    public double MedianProcessingTimeMs { get; set; }
    public double P95ProcessingTimeMs { get; set; }
    /// <summary>
    /// Unlike JobStatisticsPeriod.SuccessRate, this is stored rather than derived from
    /// TotalSuccessful and TotalFailed, so callers must keep them consistent.
    /// </summary>
    public double SuccessRate { get; set; }
    public double ThroughputPerHour { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
