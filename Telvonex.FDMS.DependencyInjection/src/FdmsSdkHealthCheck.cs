using Telvonex.FDMS.Contracts.Operations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using HealthStatus = Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus;

namespace Telvonex.FDMS.DependencyInjection;

/// <summary>
/// Health check for the FDMS SDK.
/// Verifies ZIMRA server connectivity.
/// </summary>
public class FdmsSdkHealthCheck : IHealthCheck
{
    private readonly IHealthOperations _healthOperations;

    /// <summary>
    /// Initializes a new instance of the <see cref="FdmsSdkHealthCheck"/> class.
    /// </summary>
    /// <param name="healthOperations">The health operations service.</param>
    public FdmsSdkHealthCheck(IHealthOperations healthOperations)
    {
        _healthOperations = healthOperations;
    }

    /// <inheritdoc />
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Created before the try so the failure and exception paths can attach it too; those paths
        // report it empty.
        var data = new Dictionary<string, object>();

        try
        {
            var checkResult = await _healthOperations.CheckServerAsync(cancellationToken);

            // A failed check carries no timing data, so it reports Unhealthy without response time
            // or server time.
            if (checkResult.IsFailure)
            {
                return HealthCheckResult.Unhealthy(
                    "ZIMRA server is unreachable",
                    data: data);
            }

            var availability = checkResult.Value;

            data["responseTimeMs"] = availability.ResponseTimeMs;
            // Round-trip "O" format, so the value keeps its offset; "unknown" when the server gave
            // no time.
            data["serverTime"] = availability.ServerTime?.ToString("O") ?? "unknown";

            // Fully qualified because the alias above binds HealthStatus to the framework enum.
            // Any SDK status other than Healthy or Degraded reports Unhealthy.
            return availability.HealthStatus switch
            {
                Telvonex.FDMS.Contracts.Operations.HealthStatus.Healthy => HealthCheckResult.Healthy(
                    "ZIMRA server is reachable",
                    data),
                Telvonex.FDMS.Contracts.Operations.HealthStatus.Degraded => HealthCheckResult.Degraded(
                    $"ZIMRA server is slow ({availability.ResponseTimeMs}ms)",
                    data: data),
                _ => HealthCheckResult.Unhealthy(
                    $"ZIMRA server is unhealthy ({availability.ResponseTimeMs}ms)",
                    data: data)
            };
        }
        catch (Exception ex)
        {
            // Catching every exception, cancellation included, means this check always returns a
            // result instead of throwing.
            return HealthCheckResult.Unhealthy(
                "FDMS SDK health check failed",
                exception: ex,
                data: data);
        }
    }
}

/// <summary>
/// Extension methods for configuring FDMS health checks.
/// </summary>
public static class FdmsSdkHealthCheckExtensions
{
    /// <summary>
    /// Adds FDMS SDK health check to the health checks builder.
    /// </summary>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="name">Health check name (default: "fdms-sdk").</param>
    /// <param name="failureStatus">Status to report on failure (default: Unhealthy).</param>
    /// <param name="tags">Optional tags for filtering health checks.</param>
    /// <param name="timeout">Optional timeout for the health check.</param>
    /// <returns>The health checks builder.</returns>
    public static IHealthChecksBuilder AddFdmsSdkHealthCheck(
        this IHealthChecksBuilder builder,
        string name = "fdms-sdk",
        HealthStatus? failureStatus = null,
        IEnumerable<string>? tags = null,
        TimeSpan? timeout = null)
    {
        // The check is built from the provider handed to the factory, so its IHealthOperations
        // comes from that provider.
        return builder.Add(new HealthCheckRegistration(
            name,
            sp => ActivatorUtilities.CreateInstance<FdmsSdkHealthCheck>(sp),
            failureStatus,
            tags,
            timeout));
    }
}
