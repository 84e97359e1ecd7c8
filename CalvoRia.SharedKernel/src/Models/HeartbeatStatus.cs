using System;
using System.Collections.Generic;
using System.Linq;
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents the complete health and status information for a service instance
/// </summary>
public class HeartbeatStatus
{
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>
    /// Health reads this value, not LastSeen or IsStale.
    /// </summary>
    public double SecondsSinceLastHeartbeat { get; set; }
    public int ActiveJobs { get; set; }
    public double MemoryMB { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int WorkerCount { get; set; }
    public bool IsProcessing { get; set; }
    public bool IsStale { get; set; }
    public TimeSpan? StaleDuration { get; set; }
    public Dictionary<string, ComponentHealthInfo> HealthChecks { get; set; } = new();

    /// <summary>
    /// Determines if the heartbeat data is available (from DB or cache)
    /// </summary>
    public bool IsAvailable { get; set; }

    /// <summary>
    /// Gets the overall health status based on heartbeat age
    /// </summary>
    public HeartbeatHealth Health
    {
        get
        {
            // Checked first so that missing data, whose age defaults to zero, is not reported as
            // Healthy.
            if (!IsAvailable)
                return HeartbeatHealth.Unknown;

            // Bands are half-open: 59.9 seconds is Healthy, 90 is Warning, and 120 or more is
            // Critical. A negative age counts as Healthy.
            return SecondsSinceLastHeartbeat switch
            {
                < 60 => HeartbeatHealth.Healthy,
                < 120 => HeartbeatHealth.Warning,
                _ => HeartbeatHealth.Critical
            };
        }
    }
}
