using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Overall health check result containing status of all components
/// </summary>
public class HealthCheckResult
{
    public HealthStatus Status { get; set; }
    public List<ComponentHealth> Components { get; set; } = [];
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Kept separate from the per-component DurationMs values, which are measured one by one.
    /// </summary>
    public long TotalDurationMs { get; set; }
}
