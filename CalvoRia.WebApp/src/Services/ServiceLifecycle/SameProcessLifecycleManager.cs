using System.Diagnostics;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

using Microsoft.Extensions.Hosting;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>
/// Lifecycle manager for same-process mode where the service runs within the WebApp host.
/// Restart triggers a graceful application shutdown; on a Windows host outside development
/// a detached relauncher starts the service again after the host has stopped.
/// </summary>
public class SameProcessLifecycleManager : IServiceLifecycleManager
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IHostEnvironment _env;
    private readonly ServiceLifecycleSettings _settings;
    private readonly ILogger<SameProcessLifecycleManager> _logger;

    public SameProcessLifecycleManager(
        IHostApplicationLifetime lifetime,
        IHostEnvironment env,
        ServiceLifecycleSettings settings,
        ILogger<SameProcessLifecycleManager> logger)
    {
        _lifetime = lifetime;
        _env = env;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// In this mode the worker shares the WebApp's process. If this code can run, the worker is by
    /// definition running, so the status is fixed and reports this process's ID.
    /// </summary>
    public Task<ErrorOr<ServiceStatus>> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        ServiceStatus status = new()
        {
            State = ServiceState.Running,
            Mode = ServiceLifecycleMode.SameProcess,
            CanStart = false,
            CanStop = false,
            CanRestart = true,  // Can always restart (graceful shutdown)
            ProcessId = Environment.ProcessId,
            Details = "WebApp and JobHost running in same process"
        };
        return Task.FromResult<ErrorOr<ServiceStatus>>(status);
    }

    public Task<ErrorOr<Success>> StartAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("Start operation not supported in same-process mode. Service is always running when WebApp is running.");
        return Task.FromResult<ErrorOr<Success>>(
            Error.Validation("NotSupported", "Start operation not supported in same-process mode."));
    }

    public Task<ErrorOr<Success>> StopAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("Stop operation not supported in same-process mode. Use Restart to reload configuration.");
        return Task.FromResult<ErrorOr<Success>>(
            Error.Validation("NotSupported", "Stop operation not supported in same-process mode. Use Restart instead."));
    }

    public Task<ErrorOr<Success>> RestartAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // On a Windows host outside development a plain StopApplication() would end the
        // service for good. Spawn a detached relauncher that waits a few seconds and then
        // "sc start"s the service. Other hosts fall back to a direct app stop.
        bool restartAsService = OperatingSystem.IsWindows()
            && !_env.IsDevelopment();

        if (restartAsService)
        {
            // The service name is validated: only [A-Za-z0-9 \-_.] accepted; reject anything
            // else so it can never be used to inject commands into the relauncher.
            string? svc = _settings.ServiceName;
            // An empty or null name is rejected as well, because "sc start" needs a service name
            // to bring the host back after it stops.
            if (string.IsNullOrEmpty(svc) || !System.Text.RegularExpressions.Regex.IsMatch(svc, @"^[A-Za-z0-9 \-_.]+$"))
            {
                _logger.LogError("Restart relauncher rejected invalid service name '{ServiceName}'.", svc);
                return Task.FromResult<ErrorOr<Success>>(
                    Error.Failure("InvalidServiceName", "Service name contains illegal characters; restart aborted."));
            }

            try
            {
                // The three-second pause gives the host time to stop before sc start runs. Because
                // the name is interpolated straight into a cmd.exe command line, it must pass the
                // character check above.
                string cmdLine = $"/c timeout /t 3 /nobreak > NUL && sc start {svc}";
                ProcessStartInfo startInfo = new()
                {
                    FileName = "cmd.exe",
                    Arguments = cmdLine,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(startInfo);
                _logger.LogInformation("Relauncher scheduled (sc start {ServiceName}); stopping host now.", svc);
            }
            catch (Exception ex)
            {
                // When the relauncher cannot be started, the method returns before
                // StopApplication, so a failed schedule never leaves the service stopped with
                // nothing to bring it back.
                _logger.LogError(ex, "Failed to schedule the restart relauncher for service '{ServiceName}'. The host was NOT stopped; restart it manually.", _settings.ServiceName);
                return Task.FromResult<ErrorOr<Success>>(
                    Error.Failure("RelauncherFailed", $"Could not schedule the service relauncher ({ex.Message}); the service was left running. Restart '{_settings.ServiceName}' manually."));
            }

            // StopApplication only signals shutdown and returns immediately. The Success result
            // reaches the caller while the host is still stopping.
            _lifetime.StopApplication();
            return Task.FromResult<ErrorOr<Success>>(Result.Success);
        }

        _logger.LogWarning("Restart requested in same-process mode but not running as a Windows Service. Stopping application; an external monitor or operator must restart it.");
        // On this path, nothing in this code starts the application again.
        _lifetime.StopApplication();
        return Task.FromResult<ErrorOr<Success>>(Result.Success);
    }
}
