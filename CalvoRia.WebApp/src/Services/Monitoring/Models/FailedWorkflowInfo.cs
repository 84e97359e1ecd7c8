/*
 * Carries a failed workflow's summary for display, storing the attempt time as a Unix millisecond
 * timestamp and exposing it as a DateTimeOffset.
 */
using CalvoRia.SharedKernel.Extensions;

namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>
/// Failed workflow summary for dashboard
/// </summary>
public class FailedWorkflowInfo
{
    public Guid Id { get; set; }
    public string WorkflowType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    public string? LastErrorMessage { get; set; }
    public long LastAttemptedAtTimestamp { get; set; }
    /// <summary>
    /// Recomputed from the timestamp on every read and has no setter, so change
    /// LastAttemptedAtTimestamp instead.
    /// </summary>
    public DateTimeOffset LastAttemptedAt => LastAttemptedAtTimestamp.FromUnixTimeMilliseconds();
    public string? Identifier { get; set; }
}
