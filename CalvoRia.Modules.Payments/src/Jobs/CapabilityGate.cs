using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>
/// Gates a Hangfire job on a Soltevik engine capability. Until the capability is live for this engine,
/// the job defers.
///
/// <see cref="IsOpenAsync"/> re-checks Soltevik for a missing capability on a bounded interval, which is
/// what lets a job start the moment it is granted without a restart while not calling the engine
/// endpoint on every failing tick.
/// </summary>
internal static class CapabilityGate
{
    /// <summary>
    /// At most one Soltevik refresh per capability per minute while it stays off.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The informational deferral message is logged at most every 15 minutes per job; runs in
    /// between log at Debug.
    /// </summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static, so the timers are shared across all jobs and instances in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastRefresh = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastReported = new();

    public static async Task<bool> IsOpenAsync(
        ISoltevikCapabilities capabilities,
        string capability,
        string job,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        if (capabilities.IsLive(capability))
        {
            return true;
        }

        // A refresh is only attempted when due; otherwise the cached capability state decides.
        if (Due(LastRefresh, capability, RefreshEvery))
        {
            await capabilities.RefreshAsync(cancellationToken);
            if (capabilities.IsLive(capability))
            {
                return true;
            }
        }

        // Keyed by job name rather than capability, so two jobs sharing a capability each get
        // their own report.
        if (Due(LastReported, job, ReportEvery))
        {
            logger.LogInformation(
                "{Job} deferred: capability '{Capability}' is not live for this engine. It runs once the platform enables it for this engine (approval, then the capability set it reports).",
                job,
                capability);
        }
        else
        {
            logger.LogDebug(
                "{Job} deferred: capability '{Capability}' is not live for this engine.",
                job,
                capability);
        }

        return false;
    }

    /// <summary>
    /// Returns true on first sight of a key or once at least `every` has passed since the stored
    /// time, and only then moves the stored time forward. Example: a refresh stored at 10:00:00 and
    /// a check at 10:00:40 gives false and keeps 10:00:00; a check at 10:01:05 gives true and
    /// stores 10:01:05.
    /// </summary>
    private static bool Due(ConcurrentDictionary<string, DateTimeOffset> last, string key, TimeSpan every)
    {
        var now = DateTimeOffset.UtcNow;
        var due = false;
        // AddOrUpdate may run a factory more than once under contention, so `due` reflects the
        // last call that ran.
        last.AddOrUpdate(key, _ =>
        {
            due = true;
            return now;
        }, (_, previous) =>
        {
            due = now - previous >= every;
            return due ? now : previous;
        });

        return due;
    }

    /// <summary>
    /// Clears both timers so the next check is due immediately.
    /// </summary>
    internal static void Reset()
    {
        LastRefresh.Clear();
        LastReported.Clear();
    }
}
