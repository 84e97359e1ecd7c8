/*
 * Holds the latest heartbeat for each machine name in memory, case-insensitively, so each upsert
 * replaces that machine's previous entry and nothing survives the process. Queries order
 * heartbeats by Timestamp, newest first. Stale cleanup compares each Timestamp with a cutoff taken
 * from the current UTC time and removes the matching entries one by one. It logs only when at
 * least one entry was removed.
 */
namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

using System.Collections.Concurrent;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using Microsoft.Extensions.Logging;

/// <summary>
/// In-memory implementation of heartbeat repository for non-persistent storage.
/// Heartbeats are stored in a ConcurrentDictionary and lost on service restart.
/// Suitable for health check aggregation in single-machine deployments.
/// </summary>
public class InMemoryHeartbeatRepository : IHeartbeatRepository
{
    private readonly ILogger<InMemoryHeartbeatRepository> _logger;
    /// <summary>
    /// Because keys use OrdinalIgnoreCase, "HOST1" and "host1" share one slot. The later upsert
    /// wins even if its Timestamp is older.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceHeartbeat> _heartbeats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="InMemoryHeartbeatRepository"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostics.</param>
    public InMemoryHeartbeatRepository(ILogger<InMemoryHeartbeatRepository> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task UpsertHeartbeatAsync(ServiceHeartbeat heartbeat, CancellationToken cancellationToken = default)
    {
        _heartbeats[heartbeat.MachineName] = heartbeat;
        _logger.LogDebug("Heartbeat upserted for machine {MachineName}", heartbeat.MachineName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<ServiceHeartbeat?> GetLatestHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        // Picks the entry with the greatest Timestamp across all machines, or null when the
        // dictionary is empty.
        var latest = _heartbeats.Values
            .OrderByDescending(h => h.Timestamp)
            .FirstOrDefault();

        return Task.FromResult(latest);
    }

    /// <inheritdoc />
    public Task<ServiceHeartbeat?> GetHeartbeatByMachineAsync(string machineName, CancellationToken cancellationToken = default)
    {
        _heartbeats.TryGetValue(machineName, out var heartbeat);
        return Task.FromResult(heartbeat);
    }

    /// <inheritdoc />
    public Task<List<ServiceHeartbeat>> GetAllHeartbeatsAsync(CancellationToken cancellationToken = default)
    {
        var allHeartbeats = _heartbeats.Values
            .OrderByDescending(h => h.Timestamp)
            .ToList();

        return Task.FromResult(allHeartbeats);
    }

    /// <inheritdoc />
    public Task<int> DeleteStaleHeartbeatsAsync(int staleThresholdMinutes = 60, CancellationToken cancellationToken = default)
    {
        // Example: with the default of 60 at 12:00 UTC, the cutoff is 11:00. A heartbeat at 10:59
        // is stale, while one at exactly 11:00 is kept because the comparison is strict. A
        // negative threshold moves the cutoff into the future.
        var threshold = DateTimeOffset.UtcNow.AddMinutes(-staleThresholdMinutes);
        var staleKeys = _heartbeats
            .Where(kvp => kvp.Value.Timestamp < threshold)
            .Select(kvp => kvp.Key)
            .ToList();

        int deletedCount = 0;
        foreach (var key in staleKeys)
        {
            // A key removed concurrently between the scan and this point fails TryRemove and is
            // not counted.
            if (_heartbeats.TryRemove(key, out _))
            {
                deletedCount++;
            }
        }

        if (deletedCount > 0)
        {
            _logger.LogInformation(
                "Deleted {Count} stale heartbeat record(s) older than {Threshold} minutes",
                deletedCount,
                staleThresholdMinutes);
        }

        return Task.FromResult(deletedCount);
    }
}
