/*
 * Stands in when no usable deployment mode exists. It reports an Unknown status in which every
 * capability is false. Start, stop and restart each log an error and return a validation error
 * without touching any process. Cancellation tokens, the graceful flag and the timeout are
 * ignored.
 */
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;
using static Microsoft.Extensions.Logging.LoggerExtensions;
using Error = ErrorOr.Error;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>
///     Placeholder service lifecycle manager for Unknown deployment mode.
/// </summary>
internal class UnknownLifecycleManager : IServiceLifecycleManager
{
    private readonly ILogger<UnknownLifecycleManager> _logger;

    public UnknownLifecycleManager(ILogger<UnknownLifecycleManager> logger)
    {
        _logger = logger;
    }

    public Task<ErrorOr<ServiceStatus>> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // All capability flags are false so that callers can see that no lifecycle action is
        // available. The details text names the setting that has to be configured.
        var status = new ServiceStatus
        {
            State = ServiceState.Unknown,
            Mode = ServiceLifecycleMode.Unknown,
            CanStart = false,
            CanStop = false,
            CanRestart = false,
            Details = "Deployment mode unknown. Configure ServiceLifecycle:Mode in appsettings.json."
        };

        // The status is wrapped in a completed task because no asynchronous work is done.
        return Task.FromResult<ErrorOr<ServiceStatus>>(status);
    }

    public Task<ErrorOr<Success>> StartAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogError("Cannot start service: deployment mode unknown.");
        // Start, stop and restart return the same UnknownMode validation error, so callers can
        // treat all three failures alike.
        return Task.FromResult<ErrorOr<Success>>(Error.Validation("UnknownMode",
            "Deployment mode unknown. Configure ServiceLifecycle:Mode."));
    }

    public Task<ErrorOr<Success>> StopAsync(bool graceful = true, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogError("Cannot stop service: deployment mode unknown.");
        return Task.FromResult<ErrorOr<Success>>(Error.Validation("UnknownMode",
            "Deployment mode unknown. Configure ServiceLifecycle:Mode."));
    }

    public Task<ErrorOr<Success>> RestartAsync(bool graceful = true, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogError("Cannot restart service: deployment mode unknown.");
        return Task.FromResult<ErrorOr<Success>>(Error.Validation("UnknownMode",
            "Deployment mode unknown. Configure ServiceLifecycle:Mode."));
    }
}
