namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Result of an online server-availability probe.
/// </summary>
/// <param name="IsAvailable">True if the server responded.</param>
/// <param name="ResponseTimeMs">Round-trip time in milliseconds.</param>
/// <param name="ServerTime">Server's current time, if the response contained one.</param>
/// <param name="HealthStatus">Classified health state of the server.</param>
/// <param name="IsSlow">True if the server responded slowly.</param>
public sealed record ServerAvailability(
    bool IsAvailable,
    long ResponseTimeMs,
    DateTime? ServerTime,
    HealthStatus HealthStatus,
    bool IsSlow);
