namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Configuration settings for automated sync service update checks.
/// </summary>
public class SyncUpdateCheckSettings
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "SyncUpdateCheck";

    /// <summary>
    /// Gets or sets a value indicating whether automated update checks are enabled.
    /// </summary>
    /// <value>
    /// <c>true</c> to enable automated checks; otherwise, <c>false</c>.
    /// Default is <c>true</c>.
    /// </value>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the release channel to check.
    /// </summary>
    /// <value>
    /// The update channel name (e.g., "stable", "beta", "dev").
    /// </value>
    public string? Channel { get; set; }

    /// <summary>
    /// Gets or sets the hourly check schedule in cron format.
    /// </summary>
    /// <value>
    /// Standard cron expression. Default is "0 * * * *" (hourly at minute 0).
    /// Other examples: "0 */4 * * *" (every 4 hours), "0 0 * * *" (daily at midnight).
    /// </value>
    public string Cron { get; set; } = "0 * * * *";

    /// <summary>
    /// Gets or sets a value indicating whether to automatically apply updates.
    /// </summary>
    /// <value>
    /// <c>true</c> to automatically apply updates; otherwise, <c>false</c>.
    /// Default is <c>false</c>.
    /// </value>
    public bool AutoApply { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether update signatures must be verified.
    /// </summary>
    /// <value>
    /// <c>true</c> to require signature verification (strongly recommended); 
    /// otherwise, <c>false</c>. Default is <c>true</c>.
    /// </value>
    public bool RequireSignature { get; set; } = true;

    /// <summary>
    /// Gets or sets the expected signer subject for signature verification.
    /// </summary>
    /// <value>
    /// The expected certificate subject/signer name.
    /// </value>
    public string ExpectedSigner { get; set; } = "Contoso Ltd";

    /// <summary>
    /// Gets or sets the download timeout in minutes.
    /// </summary>
    /// <value>
    /// Timeout for downloading update packages. Default is 20 minutes.
    /// </value>
    public int DownloadTimeoutMinutes { get; set; } = 20;

    /// <summary>
    /// Gets or sets the maintenance window start time in 24-hour format (HH:mm).
    /// </summary>
    /// <value>
    /// Time of day when updates are allowed to be applied (e.g., "02:00" for 2 AM).
    /// Null means no maintenance window restriction.
    /// </value>
    public string? MaintenanceWindowStart { get; set; }

    /// <summary>
    /// Gets or sets the maintenance window end time in 24-hour format (HH:mm).
    /// </summary>
    /// <value>
    /// Time of day when the maintenance window closes (e.g., "04:00" for 4 AM).
    /// Must be paired with <see cref="MaintenanceWindowStart"/> for effect.
    /// </value>
    public string? MaintenanceWindowEnd { get; set; }

    /// <summary>
    /// Determines whether the current time is within the configured maintenance window.
    /// </summary>
    /// <param name="nowLocal">The current local time to check.</param>
    /// <returns>
    /// <c>true</c> if no maintenance window is configured or if the current time is within the window;
    /// otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// Handles overnight windows correctly (e.g., 22:00 to 02:00 spans midnight).
    /// </remarks>
    public bool IsWithinMaintenanceWindow(DateTime nowLocal)
    {
        // TryParse on a null, empty or unparseable value fails, so a window with either bound
        // missing or malformed is treated as no window at all, and updates are never blocked by
        // bad configuration.
        if (!TimeOnly.TryParse(MaintenanceWindowStart, out var start) ||
            !TimeOnly.TryParse(MaintenanceWindowEnd, out var end))
        {
            // Returning true here means an unset window permits updates at any hour.
            return true; // no window configured
        }

        // Only the time of day is compared; the date part of nowLocal is dropped. The caller must
        // pass local time, because a UTC value would shift the window by the machine's offset.
        var now = TimeOnly.FromDateTime(nowLocal);
        // Equal start and end take the first branch, so the window is that single minute only, not
        // the whole day. Overnight example: start 22:00, end 02:00 gives start > end, so 23:30
        // passes through now >= start and 01:15 through now <= end, while 12:00 fails both. Both
        // ends are inclusive.
        return start <= end
            ? now >= start && now <= end
            : now >= start || now <= end; // overnight
    }
}
