namespace CalvoRia.SharedKernel.Contracts.Services;

using CalvoRia.SharedKernel.Models;
using ErrorOr;

/// <summary>
/// Interface for managing service lifecycle (start/stop/restart).
/// </summary>
public interface IServiceLifecycleManager
{
    /// <summary>
    /// Gets the current service status.
    /// </summary>
    Task<ErrorOr<ServiceStatus>> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the service.
    /// </summary>
    Task<ErrorOr<Success>> StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the service gracefully.
    /// </summary>
    /// <param name="graceful">Whether to wait for active jobs to complete</param>
    /// <param name="timeout">Maximum time to wait for graceful shutdown</param>
    Task<ErrorOr<Success>> StopAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restarts the service.
    /// </summary>
    /// <param name="graceful">Whether to wait for active jobs to complete</param>
    /// <param name="timeout">Maximum time to wait for graceful shutdown</param>
    Task<ErrorOr<Success>> RestartAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default);
}
