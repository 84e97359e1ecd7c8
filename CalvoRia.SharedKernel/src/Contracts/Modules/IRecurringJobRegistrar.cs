using Hangfire;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Abstraction for Hangfire recurring job registration.
/// Used when Hangfire is available; empty when NullRecurringJobRegistrar is used.
/// </summary>
public interface IRecurringJobRegistrar
{
    /// <summary>
    /// Receives both the Hangfire manager and configuration. Each implementation decides which jobs
    /// it registers.
    /// </summary>
    void RegisterJobs(IRecurringJobManager recurringJobManager, IConfiguration configuration);
}
