/*
 * Groups tunable alert limits as settable properties with built-in defaults. Any property left
 * unset keeps the default shown here.
 */
namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Alert threshold configuration
/// </summary>
public class AlertThresholds
{
    public int StuckWorkflowRetryCount { get; set; } = 5;
    public double MinimumSuccessRate { get; set; } = 70.0;
    public double SlowProcessingThresholdMs { get; set; } = 300000; // 5 minutes
    public double MinimumHealthScore { get; set; } = 50.0;
    public double HealthScoreWarningThreshold { get; set; } = 80.0;
    public int MaxPendingWorkflows { get; set; } = 100;
    public int MaxFailedJobsPerHour { get; set; } = 5;
}
