namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Thrown by an <c>IErpService</c> implementation when Soltevik's <c>/sage/data</c>
/// returns HTTP 429. The retry policy honors <see cref="RetryAfter"/> before
/// reattempting; if the attempt budget is exhausted the manager flags the
/// SolutionSync config inactive (so the scheduler stops firing new jobs and
/// the operator can investigate quota).
/// </summary>
public sealed class SoltevikRateLimitedException : Exception
{
    /// <summary>
    /// Null when no retry delay was supplied; callers must handle the missing value.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public SoltevikRateLimitedException(string message, TimeSpan? retryAfter = null) : base(message)
    {
        RetryAfter = retryAfter;
    }
}
