using System.Diagnostics.Metrics;
using CalvoRia.SharedKernel.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Observable gauge for the current fiscal day, in the gauge-snapshot model.
///
/// The synchronous observable-gauge callback reads the last <c>FiscalDayOpenState</c>
/// snapshot and emits a single <see cref="Measurement{T}"/> for the seconds the day has been
/// open, or <c>0</c> when the day is not open. Exceptions in the callback are swallowed and
/// produce no measurement.
/// </summary>
public sealed class FiscalDayGauge : SnapshotGaugeService<FiscalDayOpenState>
{
    private readonly TimeProvider _timeProvider;

    public FiscalDayGauge(
        IServiceScopeFactory scopeFactory,
        ILogger<FiscalDayGauge> logger,
        TimeProvider? timeProvider = null,
        Meter? meter = null)
        : base(scopeFactory, logger)
    {
        // A TimeProvider can be injected so the open age can be computed against a fixed clock.
        _timeProvider = timeProvider ?? TimeProvider.System;

        // telvonex.sync.fiscal.day.open_age -- seconds the current fiscal day has been open.
        (meter ?? SoltevikMeter.Meter).CreateObservableGauge(
            "telvonex.sync.fiscal.day.open_age",
            ObserveOpenAge,
            unit: "s",
            description: "Seconds since the current fiscal day was opened (0 when no day is open)");
    }

    /// <summary>
    /// Observable-gauge callback: emits the seconds the current day has been open, or a
    /// single zero measurement when the day is not open. Emits nothing when no snapshot
    /// is available yet or the opening time is unknown.
    /// </summary>
    public IEnumerable<Measurement<double>> ObserveOpenAge()
    {
        try
        {
            // Read once into a local so every check below sees the same snapshot even if it is
            // replaced meanwhile.
            var current = Current;

            if (current is null)
            {
                // No measurement before the first snapshot, so the series shows a gap rather than
                // a false zero.
                return [];
            }

            if (!current.IsOpen)
            {
                return [new Measurement<double>(0)];
            }

            var opened = current.OpenedAt;
            // An open day without an opening time also emits nothing, since no age can be
            // computed.
            if (opened is not { } openedAt)
            {
                return [];
            }

            var age = _timeProvider.GetUtcNow() - openedAt;
            // Clamped at zero so clock skew or an opening time ahead of now never reports a
            // negative age: opened 10:00:05 read at 10:00:00 gives 0, not -5.
            return [new Measurement<double>(Math.Max(0, age.TotalSeconds))];
        }
        catch
        {
            // The metrics collector invokes this callback, so any failure yields an empty result
            // instead of propagating.
            return [];
        }
    }

    /// <summary>
    /// Reads the current <c>FiscalDayOpenState</c> through the registered state reader.
    /// </summary>
    protected override async Task<FiscalDayOpenState?> ReadAsync(
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Resolved from the scope supplied on each read, so the reader is not held by this
        // long-lived gauge.
        var reader = services.GetRequiredService<IFiscalDayStateReader>();
        return await reader.ReadAsync(cancellationToken);
    }
}
