namespace CalvoRia.SharedKernel.Configuration.Jobs;

/// <summary>
/// Defines how a job should be scheduled.
/// </summary>
public enum JobSchedulingMode
{
    /// <summary>
    /// Job is disabled and will not run.
    /// </summary>
    Disabled = 0,
    
    /// <summary>
    /// Job runs at fixed intervals (in seconds). More flexible, independent of server timezone.
    /// Recommended for most workflow jobs.
    /// </summary>
    Interval = 1,
    
    /// <summary>
    /// Job runs on cron schedule. More specific timing control but timezone-dependent.
    /// Use for jobs that need specific times of day.
    /// </summary>
    Cron = 2
}
