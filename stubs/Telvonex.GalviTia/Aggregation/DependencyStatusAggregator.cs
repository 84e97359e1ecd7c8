// Stand-in for Telvonex.GalviTia.Core.Aggregation (maker's library, not available): runs the app's registered
// health checks (each one a monitored dependency), keeps the latest snapshot, raises SnapshotChanged and tells the
// observers of transitions that held for GalviTiaOptions.TransitionDebounce.
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telvonex.GalviTia.Core.Abstractions;
using Telvonex.GalviTia.Core.Hosting;

namespace Telvonex.GalviTia.Core.Aggregation;

public sealed record DependencyStatusSnapshot(DateTimeOffset CheckedAt, HealthStatus OverallStatus, IReadOnlyList<DependencyStatus> Dependencies)
{
    public static DependencyStatusSnapshot Empty { get; } = new(DateTimeOffset.MinValue, HealthStatus.Healthy, []);
}

public sealed class DependencyStatusAggregator(
    HealthCheckService healthChecks,
    IEnumerable<IDependencyStatusObserver> observers,
    IOptions<GalviTiaOptions> options,
    TimeProvider time,
    ILogger<DependencyStatusAggregator> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, (HealthStatus Confirmed, HealthStatus Pending, DateTimeOffset Since)> _states = new(StringComparer.OrdinalIgnoreCase);

    public DependencyStatusSnapshot Snapshot { get; private set; } = DependencyStatusSnapshot.Empty;

    public event Func<DependencyStatusSnapshot, Task>? SnapshotChanged;

    /// <summary>Checks every dependency, or only <paramref name="name"/> (the others keep their last status).</summary>
    public async Task<DependencyStatusSnapshot> RunNowAsync(string? name = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        DependencyStatusSnapshot snapshot;
        try
        {
            var report = await healthChecks.CheckHealthAsync(
                r => name is null || string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase), cancellationToken);
            var now = time.GetUtcNow();
            var checkedNow = report.Entries.Select(e => ToStatus(e.Key, e.Value, now)).ToList();
            var merged = Snapshot.Dependencies.Where(d => checkedNow.All(c => !string.Equals(c.Name, d.Name, StringComparison.OrdinalIgnoreCase)))
                .Concat(checkedNow).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var overall = merged.Count == 0 ? HealthStatus.Healthy : merged.Min(d => d.Status);
            snapshot = Snapshot = new DependencyStatusSnapshot(now, overall, merged);

            foreach (var dependency in checkedNow)
            {
                await TrackTransitionAsync(dependency, now, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }

        if (SnapshotChanged is { } handlers)
        {
            foreach (var handler in handlers.GetInvocationList().Cast<Func<DependencyStatusSnapshot, Task>>())
            {
                try { await handler(snapshot); }
                catch (Exception ex) { logger.LogWarning(ex, "A GalviTia snapshot subscriber failed"); }
            }
        }
        return snapshot;
    }

    private async Task TrackTransitionAsync(DependencyStatus dependency, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // A first sight counts as coming from Healthy, so a dependency that starts unhealthy is reported too.
        var state = _states.TryGetValue(dependency.Name, out var s) ? s : (Confirmed: HealthStatus.Healthy, Pending: HealthStatus.Healthy, Since: now);
        if (dependency.Status == state.Confirmed)
        {
            _states[dependency.Name] = (state.Confirmed, state.Confirmed, now);
            return;
        }
        if (dependency.Status != state.Pending)
        {
            state = (state.Confirmed, dependency.Status, now);
        }
        if (now - state.Since < options.Value.TransitionDebounce)
        {
            _states[dependency.Name] = state;
            return;
        }

        _states[dependency.Name] = (dependency.Status, dependency.Status, now);
        logger.LogInformation("Dependency {Name} went from {From} to {To}", dependency.Name, state.Confirmed, dependency.Status);
        foreach (var observer in observers)
        {
            try { await observer.OnTransitionAsync(dependency.Name, state.Confirmed, dependency.Status, dependency, cancellationToken); }
            catch (Exception ex) { logger.LogWarning(ex, "GalviTia observer {Observer} failed", observer.GetType().Name); }
        }
    }

    private static DependencyStatus ToStatus(string name, HealthReportEntry entry, DateTimeOffset now)
    {
        var tags = entry.Tags.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var kind = tags.Overlaps(["storage", "database", "db"]) ? DependencyKind.Storage
            : tags.Contains("runtime") ? DependencyKind.Runtime
            : DependencyKind.External;
        FixAction[] fixes = entry.Status == HealthStatus.Healthy ? [] : [new FixAction(FixActionKind.Retry, "Check again", name)];
        return new DependencyStatus(
            name,
            kind,
            entry.Status,
            entry.Description ?? entry.Status.ToString(),
            entry.Exception?.Message ?? (entry.Status == HealthStatus.Healthy ? null : entry.Description),
            entry.Duration,
            now,
            entry.Data.ToDictionary(d => d.Key, d => (object?)d.Value),
            fixes);
    }
}
