namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// A job currently in Hangfire's Processing state.
/// </summary>
public sealed record RunningJobInfo
{
    /// <summary>Hangfire background-job ID of the processing job.</summary>
    public required string BackgroundJobId { get; init; }

    /// <summary>
    /// Recurring-job ID this run belongs to, if any.
    /// </summary>
    public string? RecurringJobId { get; init; }

    /// <summary>Short type name of the job (for display).</summary>
    public required string JobName { get; init; }

    /// <summary>When Hangfire moved the job to the Processing state.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Hangfire server instance executing the job.</summary>
    public string? ServerId { get; init; }

    /// <summary>True for one-off queue/parameterized jobs (Run now).</summary>
    public bool IsOneOff { get; init; }
}

/// <summary>
/// A one-off job still sitting in the Enqueued queue (queued via "Run now"
/// or parameterized).
/// </summary>
public sealed record OneOffRunInfo
{
    /// <summary>
    /// Hangfire background-job ID of the queued run, which is the key used to tell pending runs
    /// apart.
    /// </summary>
    public required string BackgroundJobId { get; init; }

    /// <summary>Recurring-job ID this parameterized run belongs to.</summary>
    public required string RecurringJobId { get; init; }

    /// <summary>When the job was enqueued.</summary>
    public required DateTimeOffset RunAt { get; init; }

    /// <summary>When the Run-now was requested (if recorded).</summary>
    public DateTimeOffset? RequestedAt { get; init; }
}

/// <summary>
/// Self-discovered runtime information for one recurring job type.
/// </summary>
public sealed record JobRuntimeInfo
{
    /// <summary>Stable recurring-job ID.</summary>
    public required string RecurringJobId { get; init; }

    /// <summary>Recurring-job state from Hangfire, or null if the ID is unknown to Hangfire.</summary>
    public RecurringJobInfo? Recurring { get; init; }

    /// <summary>
    /// Duration of the most recent successful run.
    /// Null if no recent successfully-processed job was found for this ID.
    /// </summary>
    public TimeSpan? LastDuration { get; init; }

    /// <summary>Exception summary of the most recent failed run, if available.</summary>
    public string? LastError { get; init; }

    /// <summary>The job currently in the Processing state for this ID, if any.</summary>
    public RunningJobInfo? Running { get; init; }

    /// <summary>
    /// One-off jobs queued via "Run now" that have not started yet.
    /// </summary>
    public IReadOnlyList<OneOffRunInfo> PendingOneOffs { get; init; } = Array.Empty<OneOffRunInfo>();
}
