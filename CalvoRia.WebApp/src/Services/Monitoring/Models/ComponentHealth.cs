/*
 * Describes one component's health using the HealthStatus enum from
 * Microsoft.Extensions.Diagnostics.HealthChecks.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Individual component health status
/// </summary>
public class ComponentHealth
{
    public string Name { get; set; } = string.Empty;
    public HealthStatus Status { get; set; }
    public string? Description { get; set; }
    public Dictionary<string, object> Data { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public long DurationMs { get; set; }
    /// <summary>
    /// Holds exception text as a string, not the Exception object.
    /// </summary>
    public string? Exception { get; set; }
}
