namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Options bound from the <c>SyncStatusPush</c> appsettings section.
/// </summary>
public class SyncStatusPushSettings
{
    /// <summary>
    /// Same prefix as SoltevikSyncConfigurationKeys.SyncStatusPush, so
    /// "SyncStatusPush:StaleThresholdSeconds" binds to this class.
    /// </summary>
    public const string SectionName = "SyncStatusPush";

    /// <summary>
    /// Default freshness window in seconds. Must be greater than the push
    /// cadence (the cron below).
    /// </summary>
    public int StaleThresholdSeconds { get; set; } = 120;

    /// <summary>
    /// Periodic tenant-snapshot push cadence (CRON). Default every minute,
    /// i.e. comfortably inside the stale-threshold default above.
    /// </summary>
    public string Cron { get; set; } = "* * * * *";

    public bool Enabled { get; set; } = true;
}
