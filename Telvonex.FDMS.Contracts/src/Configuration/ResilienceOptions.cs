namespace Telvonex.FDMS.Contracts.Configuration;

/// <summary>
/// Configuration options for HTTP resilience features including retry and circuit breaker.
/// </summary>
public sealed class ResilienceOptions
{
    /// <summary>
    /// Retry policy configuration.
    /// </summary>
    public RetryOptions Retry { get; set; } = new();

    /// <summary>
    /// Circuit breaker configuration.
    /// </summary>
    public CircuitBreakerOptions CircuitBreaker { get; set; } = new();

    /// <summary>
    /// Overall timeout for HTTP requests.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How frequently the underlying <see cref="System.Net.Http.HttpMessageHandler"/> is rotated
    /// inside a <c>SocketsHttpHandler</c>.
    /// <para>
    /// Recreating the handler causes DNS to be re-resolved and re-reads TLS session material
    /// from the certificate supplier — useful both for picking up DNS changes and for picking
    /// up a newly installed devicecert.pem after ZIMRA issues a replacement.
    /// Default: 5 minutes.
    /// </para>
    /// </summary>
    public int HandlerLifetimeMinutes { get; set; } = 5;
}

/// <summary>
/// Configuration options for retry policy.
/// Uses exponential backoff: 1s * 2^attempt
/// </summary>
public sealed class RetryOptions
{
    /// <summary>
    /// Maximum number of retry attempts before giving up.
    /// Default: 3
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Base delay between retries. Actual delay is calculated as: BaseDelay * 2^attempt
    /// Default: 1 second
    /// </summary>
    public TimeSpan BaseDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Maximum delay between retries (cap for exponential backoff).
    /// Default: 30 seconds
    /// </summary>
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// HTTP status codes that trigger retries.
    /// Default: 408 (Request Timeout), 429 (Too Many Requests), 500 (Internal Server Error),
    /// 502 (Bad Gateway), 503 (Service Unavailable), 504 (Gateway Timeout)
    /// </summary>
    public int[]? RetryableStatusCodes { get; set; }
}

/// <summary>
/// Configuration options for circuit breaker policy.
/// </summary>
public sealed class CircuitBreakerOptions
{
    /// <summary>
    /// Whether circuit breaker is enabled.
    /// When disabled, all requests are sent regardless of failure rate.
    /// Default: true
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Number of consecutive failures before opening the circuit.
    /// Circuit breaker samples the last 'FailureThreshold' requests.
    /// Default: 5
    /// </summary>
    public int FailureThreshold { get; set; } = 5;

    /// <summary>
    /// Duration of the sampling window for failure rate calculation.
    /// Must match or be larger than FailureThreshold.
    /// Default: 30 seconds
    /// </summary>
    public TimeSpan SamplingDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Duration the circuit remains open before transitioning to half-open state
    /// and allowing a test request to see if the service has recovered.
    /// Default: 30 seconds
    /// </summary>
    public TimeSpan BreakDuration { get; set; } = TimeSpan.FromSeconds(30);
}
