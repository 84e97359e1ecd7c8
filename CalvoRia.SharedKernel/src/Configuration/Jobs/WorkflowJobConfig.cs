namespace CalvoRia.SharedKernel.Configuration.Jobs;

/// <summary>
/// Per-job workflow configuration.
/// </summary>
public class WorkflowJobConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>Interval used when <see cref="UseIntervalFallback"/> is true and no cron applies.</summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Cron expression. When present and valid it wins.
    /// </summary>
    public string? CronExpression { get; set; }

    /// <summary>
    /// Zero is allowed. IsValidConfiguration accepts 0 retries and a 0-second delay.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 30;
    public int TimeoutMinutes { get; set; } = 60;

    public int Priority { get; set; } = 0;

    /// <summary>True keeps interval scheduling support; cron wins when set.</summary>
    public bool UseIntervalFallback { get; set; } = true;

    public JobSchedulingMode GetSchedulingMode()
    {
        // Cron wins only if it passes the field-count check. A malformed cron falls back to
        // Interval when UseIntervalFallback is true, and otherwise yields Disabled. Enabled is not
        // consulted here.
        if (!string.IsNullOrWhiteSpace(CronExpression) && IsValidCronExpression(CronExpression))
            return JobSchedulingMode.Cron;

        if (UseIntervalFallback)
            return JobSchedulingMode.Interval;

        return JobSchedulingMode.Disabled;
    }

    public bool IsValidConfiguration()
    {
        // A blank cron is valid and leaves interval scheduling in effect. A non-blank cron must
        // have 5 or 6 fields. IntervalMinutes must be positive even when cron is used.
        return IntervalMinutes > 0
               && MaxRetryAttempts >= 0
               && RetryDelaySeconds >= 0
               && TimeoutMinutes > 0
               && (string.IsNullOrWhiteSpace(CronExpression) || IsValidCronExpression(CronExpression));
    }

    private static bool IsValidCronExpression(string cronExpression)
    {
        if (string.IsNullOrWhiteSpace(cronExpression)) return false;

        // Only the fields are counted, not parsed. "0 6 * * *" (5 fields) and a 6-field form both
        // pass, and so does any five words.
        var parts = cronExpression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length is 5 or 6;
    }
}
