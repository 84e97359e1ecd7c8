/*
 * Holds one alert's data as a mutable model with defaults; nothing here links IsAcknowledged to
 * AcknowledgedAt.
 */
namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Represents a system alert
/// </summary>
public class Alert
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless the caller assigns one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public AlertSeverity Severity { get; set; }
    public AlertCategory Category { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? AffectedResource { get; set; }
    public string? RecommendedAction { get; set; }
    public bool IsAcknowledged { get; set; }
    public DateTimeOffset? AcknowledgedAt { get; set; }
}
