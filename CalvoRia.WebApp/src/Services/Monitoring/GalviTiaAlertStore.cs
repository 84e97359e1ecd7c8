/*
 * Keeps one alert per dependency name, built from reported health transitions. RecordTransition
 * removes the entry when a dependency returns to Healthy, and otherwise replaces it with a new
 * alert whose severity, description and recommended action come from the private helpers.
 * GetActiveAlerts returns a sorted copy of whatever entries exist at that moment. The only shared
 * state is the ConcurrentDictionary.
 */
using System.Collections.Concurrent;

using Telvonex.GalviTia.Core.Abstractions;
using Telvonex.GalviTia.Core.Aggregation;
using CalvoRia.WebApp.Services.Monitoring.Models;

using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvoRia.WebApp.Services.Monitoring;

/// <summary>
/// Maintains a current alert snapshot for dependencies that transition away from healthy.
/// </summary>
public sealed class GalviTiaAlertStore : IGalviTiaAlertStore
{
    /// <summary>
    /// Keys ignore case, so "Db" and "db" share one alert slot, while the stored Id and title use
    /// the name as most recently passed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Alert> _activeAlerts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Applies a dependency transition to the active alert set.
    /// </summary>
    /// <param name="name">The dependency name.</param>
    /// <param name="fromStatus">The prior health status.</param>
    /// <param name="toStatus">The new health status.</param>
    /// <param name="dependency">The normalized dependency status.</param>
    public void RecordTransition(
        string name,
        HealthStatus fromStatus,
        HealthStatus toStatus,
        DependencyStatus dependency)
    {
        if (toStatus == HealthStatus.Healthy)
        {
            // Removing an absent key does nothing, so repeated healthy reports are harmless.
            _activeAlerts.TryRemove(name, out _);
            return;
        }

        // Assigning through the indexer replaces any earlier alert for the name, so a Degraded
        // then Unhealthy sequence leaves a single alert reflecting Unhealthy.
        _activeAlerts[name] = new Alert
        {
            Id = $"galvitia:{name}",
            Severity = MapSeverity(toStatus, dependency.Kind),
            Category = AlertCategory.System,
            Title = $"{name} dependency {toStatus.ToString().ToLowerInvariant()}",
            Description = BuildDescription(fromStatus, toStatus, dependency),
            AffectedResource = name,
            RecommendedAction = BuildRecommendedAction(dependency),
            CreatedAt = dependency.CheckedAt
        };
    }

    /// <summary>
    /// Returns the current active alert set.
    /// </summary>
    /// <returns>The active alerts ordered by severity and creation time.</returns>
    public IReadOnlyCollection<Alert> GetActiveAlerts()
    {
        // ToArray snapshots the values so later transitions don't alter the returned collection.
        // Higher severity enum values come first, and ties put the newest CheckedAt first.
        return _activeAlerts.Values
            .OrderByDescending(a => a.Severity)
            .ThenByDescending(a => a.CreatedAt)
            .ToArray();
    }

    private static AlertSeverity MapSeverity(HealthStatus status, DependencyKind kind)
    {
        // Only Unhealthy runtime or storage dependencies are Critical. Degraded status of any
        // kind, or Unhealthy of other kinds, becomes Warning.
        if (status == HealthStatus.Unhealthy &&
            (kind == DependencyKind.Runtime || kind == DependencyKind.Storage))
        {
            return AlertSeverity.Critical;
        }

        return AlertSeverity.Warning;
    }

    private static string BuildDescription(
        HealthStatus fromStatus,
        HealthStatus toStatus,
        DependencyStatus dependency)
    {
        var description = $"{dependency.Name} changed from {fromStatus} to {toStatus}. {dependency.Summary}";
        // Whitespace-only reasons are skipped, so no empty "Failure:" suffix is appended.
        if (!string.IsNullOrWhiteSpace(dependency.FailureReason))
        {
            description += " Failure: " + dependency.FailureReason;
        }

        return description;
    }

    private static string BuildRecommendedAction(DependencyStatus dependency)
    {
        if (dependency.FixActions.Count == 0)
        {
            return "Review the System Status page, check recent application logs, and re-run the dependency check after remediation.";
        }

        // Only the first three actions are rendered, joined by spaces. For example, a
        // RunRemediation action labelled "Restart" targeting "cache" becomes "Run restart for
        // cache." Unlisted kinds fall back to the raw label.
        return string.Join(" ", dependency.FixActions
            .Take(3)
            .Select(action => action.Kind switch
            {
                FixActionKind.OpenDocs => $"Open {action.Target} to {action.Label.ToLowerInvariant()}.",
                FixActionKind.RunRemediation => $"Run {action.Label.ToLowerInvariant()} for {action.Target}.",
                FixActionKind.AppCommand => $"Run {action.Label.ToLowerInvariant()}.",
                _ => action.Label
            }));
    }
}
