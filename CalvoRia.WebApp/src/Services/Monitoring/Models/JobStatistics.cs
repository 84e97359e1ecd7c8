namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Aggregate statistics for a specific job
/// </summary>
public class JobStatistics
{
    public string JobName { get; set; } = string.Empty;
    /// <summary>
    /// Each period is created up front, so it reads as zero counts instead of null.
    /// </summary>
    public JobStatisticsPeriod Last24Hours { get; set; } = new();
    public JobStatisticsPeriod Last7Days { get; set; } = new();
    public JobStatisticsPeriod Last30Days { get; set; } = new();
}

/// <summary>
/// Statistics for a specific time period
/// </summary>
public class JobStatisticsPeriod
{
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// A percentage from 0 to 100, and 0 when there are no runs, which avoids dividing by zero. For
    /// example, 3 succeeded and 1 failed gives 75.
    /// </summary>
    public double SuccessRate => SucceededCount + FailedCount > 0
        ? (double)SucceededCount / (SucceededCount + FailedCount) * 100
        : 0;
    public int TotalCount => SucceededCount + FailedCount;
}
