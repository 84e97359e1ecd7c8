namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// Interface for graceful shutdown job tracking.
/// </summary>
public interface IGracefulShutdownService
{
    /// <summary>
    /// Waits for jobs to complete within the specified timeout.
    /// </summary>
    /// <param name="timeout">Maximum time to wait</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if all jobs completed, false if timed out</returns>
    Task<bool> WaitForJobsAsync(TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the count of currently running jobs.
    /// </summary>
    Task<int> GetRunningJobsCountAsync(CancellationToken cancellationToken = default);
}
