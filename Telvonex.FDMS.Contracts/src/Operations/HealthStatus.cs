namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>Overall health state.</summary>
public enum HealthStatus
{
    /// <summary>
    /// The states run from best to worst: Healthy, then Degraded, then Unhealthy.
    /// </summary>
    Healthy,
    Degraded,
    Unhealthy
}
