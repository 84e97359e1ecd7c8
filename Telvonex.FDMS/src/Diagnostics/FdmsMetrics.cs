/*
 * Declares one tracing source and one meter, both named "Telvonex.FDMS.Sdk" version 3.0, along
 * with the counters and millisecond histograms recorded on that meter. Listeners subscribe by that
 * name to collect them.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Telvonex.FDMS.Diagnostics;

internal static class FdmsActivitySource
{
    public static readonly ActivitySource Source = new("Telvonex.FDMS.Sdk", "3.0");
}

internal static class FdmsMetrics
{
    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the instruments that
    /// are created from it, or they would dereference null.
    /// </summary>
    public static readonly Meter Meter = new("Telvonex.FDMS.Sdk", "3.0");

    public static readonly Counter<long> ReceiptsSubmitted = Meter.CreateCounter<long>("fdms.receipts.submitted", description: "Total receipts submitted successfully");
    public static readonly Counter<long> ReceiptsFailed = Meter.CreateCounter<long>("fdms.receipts.failed", description: "Total receipt submissions that failed");
    public static readonly Counter<long> RetryAttempts = Meter.CreateCounter<long>("fdms.http.retries", description: "Total HTTP retry attempts");
    public static readonly Counter<long> CircuitBreakerTrips = Meter.CreateCounter<long>("fdms.circuit_breaker.trips", description: "Total circuit breaker trips");
    public static readonly Counter<long> CacheHits = Meter.CreateCounter<long>("fdms.cache.hits", description: "Total cache hits");
    public static readonly Counter<long> CacheMisses = Meter.CreateCounter<long>("fdms.cache.misses", description: "Total cache misses");

    /// <summary>
    /// Callers must record durations in milliseconds to match the declared unit.
    /// </summary>
    public static readonly Histogram<double> SubmissionDuration = Meter.CreateHistogram<double>("fdms.receipts.submission_duration", "ms", "Time taken to submit a receipt");
    public static readonly Histogram<double> SignatureDuration = Meter.CreateHistogram<double>("fdms.crypto.signature_duration", "ms", "Time taken to generate a cryptographic signature");
}
