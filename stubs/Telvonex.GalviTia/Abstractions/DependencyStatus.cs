// Stand-in for Telvonex.GalviTia.Core.Abstractions (maker's library, not available): the status of one
// monitored dependency, its fix actions, and the observer that hears of confirmed transitions.
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Telvonex.GalviTia.Core.Abstractions;

public enum DependencyKind { Runtime, Storage, External }

public enum FixActionKind { Navigate, Retry, OpenDocs, RunRemediation, AppCommand }

/// <summary>An action the UI offers for a dependency; Target is a URI (Navigate) or the check name (Retry).</summary>
public sealed record FixAction(FixActionKind Kind, string Label, string Target);

public sealed record DependencyStatus(
    string Name,
    DependencyKind Kind,
    HealthStatus Status,
    string Summary,
    string? FailureReason,
    TimeSpan Duration,
    DateTimeOffset CheckedAt,
    IReadOnlyDictionary<string, object?> Data,
    IReadOnlyList<FixAction> FixActions);

/// <summary>Told of each status change once it has held for the configured transition debounce.</summary>
public interface IDependencyStatusObserver
{
    Task OnTransitionAsync(string name, HealthStatus fromStatus, HealthStatus toStatus, DependencyStatus dependency, CancellationToken cancellationToken);
}
