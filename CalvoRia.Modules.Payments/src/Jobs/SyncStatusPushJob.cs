/*
 * Builds one status report per run from the newest stored heartbeat plus the update manifest,
 * sends it to Soltevik, and reloads capabilities after success. The heartbeat is required, and the
 * run ends quietly without one. The manifest is optional: if it fails, the update fields become
 * Unknown or fall back to heartbeat values. A rejected report throws through JobResult before the
 * capability refresh.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Models;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telvonex.Windows.Host.Updates;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>
/// Reports this engine's state to Soltevik from its latest heartbeat: health (Stale once the heartbeat is older than
/// <c>SyncStatusPush:StaleThresholdSeconds</c>, else the worst component), workers, version, and the update the
/// manifest check finds. Without a heartbeat there is nothing to report. Soltevik decides from the report what goes
/// live, so the capability view is reloaded once it is accepted.
/// </summary>
public class SyncStatusPushJob(
    IHeartbeatRepository heartbeats,
    ISoltevikService soltevikService,
    ISoltevikCapabilities capabilities,
    IUpdateManifestSource manifestSource,
    IOptionsMonitor<SyncStatusPushSettings> settings,
    IConfiguration configuration,
    ILogger<SyncStatusPushJob> logger)
{
    /// <summary>The Soltevik capability families this engine can serve; Soltevik decides which go live.</summary>
    public static readonly string[] SupportedCapabilities = ["account-sync", "bills", "statements"];

    /// <summary>
    /// There is no automatic retry, so a failed push waits for the next scheduled run; a run that
    /// cannot take the lock within 60 seconds fails.
    /// </summary>
    [JobDisplayName("Sync Status Push")]
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var heartbeat = await heartbeats.GetLatestHeartbeatAsync(cancellationToken);
        if (heartbeat is null)
        {
            logger.LogInformation("No heartbeat recorded yet; sync status not pushed");
            return;
        }

        // Fetched before the report is built because the report's update fields depend on it.
        var manifest = await manifestSource.GetManifestAsync(cancellationToken);
        if (manifest.IsError)
            logger.LogWarning("Update manifest check failed: {Error}", manifest.FirstError.Description);

        // Each health check becomes a component, and its Status string is what the overall status
        // tests below.
        var components = heartbeat.HealthChecks
            .Select(c => new SoltevikSyncComponent { Name = c.Key, Status = c.Value.Status, Description = c.Value.Description })
            .ToList();
        // Fields are chosen by precedence. OverallStatus ranks Stale over Unhealthy over Degraded,
        // so a stale heartbeat with an Unhealthy check reports Stale. UpdateAvailability ranks
        // Required over Available. UpdateStatus prefers the heartbeat's value, and InstanceId
        // falls back to MachineName. The memory value is cast to int, dropping any fraction, and
        // the capability list is copied rather than shared.
        var report = new SoltevikSyncStatusReport
        {
            InstanceId = heartbeat.InstanceId ?? heartbeat.MachineName,
            MachineName = heartbeat.MachineName,
            Machine = Environment.MachineName,
            ReportedAt = DateTimeOffset.UtcNow,
            StartedAt = heartbeat.StartedAt,
            StartupTime = heartbeat.StartedAt,
            Version = heartbeat.Version,
            AppVersion = heartbeat.Version,
            BuildSha = heartbeat.BuildSha,
            Channel = heartbeat.Channel,
            OperatingSystem = heartbeat.OperatingSystem,
            ActiveErpProvider = configuration[ErpConfigurationKeys.GetFullKey("ActiveProvider")],
            UpdateAvailability = manifest.IsError ? "Unknown"
                : manifest.Value.UpdateRequired ? "Required"
                : manifest.Value.UpdateAvailable ? "Available"
                : "UpToDate",
            UpdateStatus = heartbeat.UpdateStatus ?? (manifest.IsError ? null : manifest.Value.Status),
            LastUpdateAttemptAt = heartbeat.LastUpdateAttemptAt,
            LastUpdateFailure = heartbeat.LastUpdateFailure,
            OverallStatus = heartbeat.IsStale(settings.CurrentValue.StaleThresholdSeconds) ? "Stale"
                : components.Any(c => c.Status == "Unhealthy") ? "Unhealthy"
                : components.Any(c => c.Status == "Degraded") ? "Degraded"
                : "Healthy",
            Components = components,
            ActiveJobCount = heartbeat.ActiveJobCount,
            WorkerCount = heartbeat.WorkerCount,
            MemoryUsageMB = (int)heartbeat.MemoryUsageMB,
            IsProcessing = heartbeat.IsProcessing,
            SupportedCapabilities = [.. SupportedCapabilities]
        };

        var result = await soltevikService.ReportSyncStatusAsync(report, cancellationToken);
        JobResult.ThrowIfError(result, "Sync status push", logger);
        await capabilities.RefreshAsync(cancellationToken);
    }
}
