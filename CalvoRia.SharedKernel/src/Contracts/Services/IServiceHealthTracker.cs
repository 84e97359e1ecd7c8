namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// Tracks downstream service health with fail-fast circuit breaker semantics.
/// Thread-safe for concurrent access.
/// </summary>
public interface IServiceHealthTracker
{
    /// <summary>
    /// Records a successful interaction with a service, clearing its failure count.
    /// </summary>
    void RecordSuccess(string serviceKey);

    /// <summary>
    /// Records a service failure. After connection-down threshold, the service is marked
    /// as down so subsequent workflows fail immediately without attempting connection.
    /// </summary>
    void RecordFailure(string serviceKey);

    /// <summary>
    /// Whether the service should be fast-failed (circuit is open / service down).
    /// </summary>
    bool IsCircuitOpen(string serviceKey);
}
