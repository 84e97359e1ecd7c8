using System.Diagnostics.Metrics;

namespace CalvoRia.SharedKernel.Telemetry;

/// <summary>
/// The sync engine's one <see cref="System.Diagnostics.Metrics.Meter"/> and the instruments the
/// modules record on (written from the Fiscalization and Payments callers).
/// </summary>
public static class SoltevikMeter
{
    public const string Name = "Telvonex.Sync";

    public static readonly Meter Meter = new(Name);

    public static readonly Counter<long> PaymentsReceived = Meter.CreateCounter<long>("telvonex.sync.payments.received");
    public static readonly Counter<long> PaymentsIngested = Meter.CreateCounter<long>("telvonex.sync.payments.ingested");
    public static readonly Counter<long> PaymentsCompleted = Meter.CreateCounter<long>("telvonex.sync.payments.completed");
    public static readonly Counter<long> FiscalizationConflicts = Meter.CreateCounter<long>("telvonex.sync.payments.fiscalization_conflicts");
    public static readonly Histogram<double> PaymentStageDuration = Meter.CreateHistogram<double>("telvonex.sync.payments.stage.duration", unit: "ms");
}
