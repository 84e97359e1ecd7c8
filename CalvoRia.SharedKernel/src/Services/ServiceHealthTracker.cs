using System.Collections.Concurrent;
using CalvoRia.SharedKernel.Contracts.Services;

namespace CalvoRia.SharedKernel.Services;

/// <summary>
/// Service health tracker with automatic counter reset after a configurable cooldown period.
/// This implementation is thread-safe and ensures graceful recovery after service issues.
/// </summary>
/// <remarks>
/// <para><b>Key Features:</b> <list type="bullet">
/// <item><description>Thread-safe using ConcurrentDictionary and Interlocked operations</description></item>
/// <item><description>Automatic reset of failure counters after cooldown period expires</description></item>
/// <item><description>Per-service state tracking to isolate issues</description></item>
/// <item><description>Reset to allow recovery after 5-minute cooldown</description></item> </list></para>
/// 
/// <para><b>Cooldown Strategy:</b> <list type="bullet">
/// <item><description>After threshold failures, circuit opens</description></item>
/// <item><description>Automatic reset occurs after cooldown period (default: 300 seconds)</description></item>
/// <item><description>Next request after cooldown resets counter, allowing recovery</description></item>
/// <item><description>Prevents permanent blocking of service calls</description></item> </list></para>
/// 
/// <para><b>Thread Safety:</b> <list type="bullet">
/// <item><description>Uses ConcurrentDictionary for thread-safe state storage</description></item>
/// <item><description>Uses Interlocked operations for thread-safe counter updates</description></item> </list></para>
/// </remarks>
public class ServiceHealthTracker : IServiceHealthTracker
{
    private readonly int _threshold;
    private readonly int _cooldownSeconds;
    /// <summary>
    /// There is one entry per service key under the default ordinal, case-sensitive comparer.
    /// Entries are added on first record and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceState> _states = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceHealthTracker"/> class.
    /// </summary>
    /// <param name="threshold">Number of failures before circuit opens. Default is 5.</param>
    /// <param name="cooldownSeconds">Cooldown period in seconds after which counter resets. Default is 300 (5 minutes).</param>
    /// <remarks>
    /// The default configuration (threshold: 5, cooldown: 300 seconds) provides balanced failure detection
    /// and recovery for most production scenarios. Adjust threshold based on your acceptable failure rate
    /// and cooldownSeconds based on your service's recovery characteristics.
    /// </remarks>
    public ServiceHealthTracker(int threshold = 5, int cooldownSeconds = 300)
    {
        _threshold = threshold;
        // The cooldown counts in seconds from the latest failure and uses >=. With threshold 5 and
        // cooldown 300, a fifth failure at 10:00:00 blocks calls until a check at or after
        // 10:05:00 resets the state.
        _cooldownSeconds = cooldownSeconds;
    }

    /// <summary>
    /// Records a successful operation, resetting the failure counter.
    /// </summary>
    /// <param name="serviceKey">The service identifier to record success for.</param>
    /// <remarks>
    /// <para>This method resets the consecutive failure counter and clears the last failure time.
    /// It should be called after every successful service operation to maintain accurate health state.</para>
    /// </remarks>
    public void RecordSuccess(string serviceKey)
    {
        // A success on an unseen key stores a fresh zero state. The update changes the stored
        // instance in place, and because the reset is idempotent a repeated delegate run is
        // harmless.
        _states.AddOrUpdate(serviceKey,
            _ => new ServiceState(),
            (_, state) =>
            {
                Interlocked.Exchange(ref state.ConsecutiveFailures, 0);
                // Clearing the time means a later cooldown check cannot count from a failure that
                // came before this success.
                state.LastFailureTime = null;
                return state;
            });
    }

    /// <summary>
    /// Records a failure, incrementing the failure counter and updating the timestamp.
    /// </summary>
    /// <param name="serviceKey">The service identifier to record failure for.</param>
    /// <remarks>
    /// <para>This method increments the consecutive failure counter and updates the last failure timestamp.
    /// Multiple failures increment the counter until the threshold is reached, at which point the circuit
    /// will open and block further calls until the cooldown period expires.</para>
    /// </remarks>
    public void RecordFailure(string serviceKey)
    {
        // The first failure for a key creates its state with a count of one.
        _states.AddOrUpdate(serviceKey,
            _ =>
            {
                ServiceState state = new();
                Interlocked.Increment(ref state.ConsecutiveFailures);
                // Times come from the system clock directly, not from an injected TimeProvider.
                state.LastFailureTime = DateTimeOffset.UtcNow;
                return state;
            },
            (_, state) =>
            {
                // Each failure pushes LastFailureTime forward, so failures recorded while open
                // keep extending the block.
                Interlocked.Increment(ref state.ConsecutiveFailures);
                state.LastFailureTime = DateTimeOffset.UtcNow;
                return state;
            });
    }

    /// <summary>
    /// Determines whether the circuit is open for a service.
    /// The circuit opens if the failure count reaches the threshold and the cooldown has not expired.
    /// </summary>
    /// <param name="serviceKey">The service identifier to check.</param>
    /// <returns>True if the circuit is open; false otherwise.</returns>
    /// <remarks>
    /// <para>This method implements the circuit breaker pattern with automatic recovery:</para>
    /// <para><b>Circuit States:</b> <list type="bullet">
    /// <item><description><b>Closed:</b> Normal operation, calls allowed</description></item>
    /// <item><description><b>Open:</b> Too many failures, calls blocked (after threshold reached)</description></item>
    /// <item><description><b>Half-Open:</b> After cooldown, counter resets, calls allowed again</description></item> </list></para>
    /// 
    /// <para><b>Cooldown Logic:</b> <list type="bullet">
    /// <item><description>Checks last failure time against cooldown period</description></item>
    /// <item><description>If cooldown expired, resets failure counter to zero</description></item>
    /// <item><description>Prevents permanent blocking and enables service recovery</description></item>
    /// <item><description>Thread-safe using Interlocked operations for atomic counter updates</description></item> </list></para>
    /// 
    /// <para><b>Usage Pattern:</b> <code>
    /// if (!tracker.IsCircuitOpen(serviceKey))
    /// {
    ///     try
    ///     {
    ///         // Call service
    ///         tracker.RecordSuccess(serviceKey);
    ///     }
    ///     catch
    ///     {
    ///         tracker.RecordFailure(serviceKey);
    ///     }
    /// }
    /// else
    /// {
    ///     // Circuit is open, fail fast instead of calling service
    ///     throw new ServiceUnavailableException();
    /// }
    /// </code></para>
    /// </remarks>
    public bool IsCircuitOpen(string serviceKey)
    {
        // An unknown key reads as closed, and checking it adds no entry.
        if (!_states.TryGetValue(serviceKey, out ServiceState? state))
            return false;

        // A count below the threshold is never open, however old it is. Counts only fall through
        // success or an expired cooldown, so four failures hours apart plus one more still open at
        // threshold 5.
        if (Volatile.Read(in state.ConsecutiveFailures) < _threshold)
            return false;

        // With a count at threshold but no recorded time, the cooldown cannot run and the circuit
        // reports open.
        if (state.LastFailureTime.HasValue)
        {
            TimeSpan timeSinceLastFailure = DateTimeOffset.UtcNow - state.LastFailureTime.Value;
            if (timeSinceLastFailure.TotalSeconds >= _cooldownSeconds)
            {
                // Cooldown expired - reset the counter to allow recovery
                Interlocked.Exchange(ref state.ConsecutiveFailures, 0);
                // After the reset the next check is closed, and it takes a full threshold of new
                // failures to open again.
                state.LastFailureTime = null;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tracks the health state for a specific service.
    /// </summary>
    /// <remarks>
    /// Each service has its own independent state tracking:
    /// - ConsecutiveFailures: Incremented atomically using Interlocked operations
    /// - LastFailureTime: Timestamp of the most recent failure (null if no failures)
    /// All fields support thread-safe access through concurrent data structures.
    /// </remarks>
    private class ServiceState
    {
        /// <summary>
        /// Count of consecutive failures for this service.
        /// Updated using Interlocked.Increment for thread-safe updates.
        /// Reset to zero by Interlocked.Exchange after cooldown expires or on successful call.
        /// </summary>
        public int ConsecutiveFailures;

        /// <summary>
        /// Timestamp of the last failure, or null if no failures recorded.
        /// Used to calculate cooldown expiration and determine if reset is needed.
        /// </summary>
        public DateTimeOffset? LastFailureTime;
    }
}
