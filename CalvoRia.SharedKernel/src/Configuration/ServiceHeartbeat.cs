/*
 * Holds one service instance's status snapshot: identity, version and update state, load figures
 * and per-component health. Staleness is measured against the current UTC clock at the moment it
 * is read.
 */
namespace CalvoRia.SharedKernel.Configuration;

public class ServiceHeartbeat
{
    public Guid Id { get; set; }
    public string? InstanceId { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; }
    public int ActiveJobCount { get; set; }
    public double MemoryUsageMB { get; set; }
    public int WorkerCount { get; set; }
    public bool IsProcessing { get; set; }
    public string? BuildSha { get; set; }
    public string? Channel { get; set; }
    public string? OperatingSystem { get; set; }
    public string? UpdateAvailability { get; set; }
    public string? UpdateStatus { get; set; }
    public DateTimeOffset? LastUpdateAttemptAt { get; set; }
    public string? LastUpdateFailure { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public Dictionary<string, ComponentHealthInfo> HealthChecks { get; set; } = new();

    /// <summary>
    /// Recomputed on every read. If Timestamp is in the future the span is negative, so IsStale
    /// stays false.
    /// </summary>
    public TimeSpan TimeSinceHeartbeat => DateTimeOffset.UtcNow - Timestamp;

    /// <summary>
    /// The comparison is strict. With the default of 120, a gap of exactly 120 s counts as fresh
    /// and 120.5 s counts as stale.
    /// </summary>
    public bool IsStale(int staleThresholdSeconds = 120) =>
        TimeSinceHeartbeat.TotalSeconds > staleThresholdSeconds;
}
