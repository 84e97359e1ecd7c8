/*
 * Turns the most recent stored heartbeat into a status for the admin pages, and gives the host's
 * heartbeat watch that heartbeat's timestamp. Both classes read through the same
 * IHeartbeatRepository call, so they agree on which heartbeat is the latest. The status compares
 * the heartbeat's age with a stale threshold read from configuration.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Models;
using Telvonex.Windows.Host.Abstractions;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>Reports the job loop's heartbeat to the admin pages.</summary>
public sealed class ServiceManagementService(IHeartbeatRepository heartbeats, IConfiguration configuration, TimeProvider time)
{
    public async Task<HeartbeatStatus> GetHeartbeatStatusAsync(CancellationToken cancellationToken = default)
    {
        var latest = await heartbeats.GetLatestHeartbeatAsync(cancellationToken);
        // With no heartbeat recorded at all, the status is unavailable and stale at once, and it
        // carries no timestamp or counts.
        if (latest is null)
            return new HeartbeatStatus { IsAvailable = false, IsStale = true };

        // Get returns null when the section is missing, and then a fresh HeartbeatConfig supplies
        // its default threshold.
        var threshold = configuration.GetSection(HeartbeatConfigurationKeys.SectionName).Get<HeartbeatConfig>()?.StaleThresholdSeconds
            ?? new HeartbeatConfig().StaleThresholdSeconds;
        var age = time.GetUtcNow() - latest.Timestamp;
        // The comparison is strict, so an age equal to the threshold still counts as fresh.
        var stale = age.TotalSeconds > threshold;
        // StaleDuration is the time past the threshold: with a threshold of 60 and an age of 75 s
        // it is 15 s, and it is null while the heartbeat is fresh.
        return new HeartbeatStatus
        {
            IsAvailable = true,
            LastSeen = latest.Timestamp,
            SecondsSinceLastHeartbeat = age.TotalSeconds,
            ActiveJobs = latest.ActiveJobCount,
            MemoryMB = latest.MemoryUsageMB,
            MachineName = latest.MachineName,
            Version = latest.Version,
            WorkerCount = latest.WorkerCount,
            IsProcessing = latest.IsProcessing,
            IsStale = stale,
            StaleDuration = stale ? age - TimeSpan.FromSeconds(threshold) : null,
            HealthChecks = latest.HealthChecks,
        };
    }
}

/// <summary>Gives the host's heartbeat watch the time of the job loop's latest recorded heartbeat.</summary>
public sealed class SyncHeartbeatSource(IHeartbeatRepository heartbeats) : IHostHeartbeatSource
{
    /// <summary>
    /// Null when no heartbeat has been recorded.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastHeartbeatAsync(CancellationToken cancellationToken = default) =>
        (await heartbeats.GetLatestHeartbeatAsync(cancellationToken))?.Timestamp;
}
