/*
 * Chooses and builds the manager that starts, stops and reports on the job host. Create takes the
 * configured mode, or in Auto mode runs a chain of probes in a fixed priority order where the
 * first hit wins, and then maps the mode to a concrete manager whose dependencies come from the
 * injected service provider. Every probe catches its own exceptions and returns false, so a
 * failing probe only hands over to the next one. The factory keeps no mutable state, so each call
 * to Create runs detection again and returns a new manager.
 */
using System.Runtime.Versioning;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Models;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Microsoft.Extensions.Logging.LoggerExtensions;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>
///     Factory for creating the appropriate <see cref="IServiceLifecycleManager" /> implementation based on configuration
///     and auto-detection.
/// </summary>
public class ServiceLifecycleManagerFactory
{
    private readonly ILogger<ServiceLifecycleManagerFactory> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Supplies Mode, ExecutablePath and ServiceName for detection, and is also passed on to the
    /// Windows service, process and same-process managers.
    /// </summary>
    private readonly ServiceLifecycleSettings _settings;

    public ServiceLifecycleManagerFactory(
        IServiceProvider serviceProvider,
        ServiceLifecycleSettings settings,
        ILogger<ServiceLifecycleManagerFactory> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    ///     Creates the appropriate service lifecycle manager based on configured deployment mode or auto-detection.
    /// </summary>
    public IServiceLifecycleManager Create()
    {
        var mode = _settings.Mode;

        // If Auto mode, detect deployment mode
        if (mode == ServiceLifecycleMode.Auto)
        {
            // DetectDeploymentMode never returns Auto, so the dispatch below only ever sees a
            // concrete mode.
            mode = DetectDeploymentMode();
            _logger.LogInformation("Auto-detected deployment mode: {Mode}", mode);
        }
        else
        {
            _logger.LogInformation("Using configured deployment mode: {Mode}", mode);
        }

        // Create manager based on mode
        if (mode == ServiceLifecycleMode.WindowsService)
        {
            // The runtime check also satisfies the platform analyzer for the Windows-only factory
            // method, and a configured WindowsService mode on Linux or macOS still yields a
            // working Unknown manager instead of throwing.
            if (OperatingSystem.IsWindows()) return CreateWindowsServiceManager();

            _logger.LogWarning("WindowsService mode configured but not running on Windows. Falling back to Unknown.");
            return CreateUnknownManager();
        }

        // WindowsService was handled above, so Unknown and any value not listed fall through to
        // the default arm.
        return mode switch
        {
            ServiceLifecycleMode.Process => CreateProcessManager(),
            ServiceLifecycleMode.Heartbeat => CreateHeartbeatManager(),
            ServiceLifecycleMode.SameProcess => CreateSameProcessManager(),
            _ => CreateUnknownManager()
        };
    }

    /// <summary>
    /// Probe order sets the result: with Hangfire storage registered and a valid ExecutablePath
    /// also configured, SameProcess wins and the path is never checked. The path check needs both a
    /// non-blank value and an existing file, and the heartbeat is only consulted when no local
    /// process or service was found.
    /// </summary>
    private ServiceLifecycleMode DetectDeploymentMode()
    {
        // Check for same-process (Hangfire running in WebApp) FIRST
        // This takes priority because if Hangfire is in-process, we control it there
        if (TryDetectSameProcess())
        {
            _logger.LogInformation("JobHost (Hangfire) is registered in-process. Using Same-Process mode.");
            return ServiceLifecycleMode.SameProcess;
        }

        // Check for executable path configured (indicates Process mode)
        if (!string.IsNullOrWhiteSpace(_settings.ExecutablePath) && File.Exists(_settings.ExecutablePath))
            return ServiceLifecycleMode.Process;

        // Check for running JobHost process by name
        if (TryDetectRunningJobHostProcess()) return ServiceLifecycleMode.Process;

        // Check for Windows Service (actual installed service)
        if (OperatingSystem.IsWindows() && TryDetectWindowsService()) return ServiceLifecycleMode.WindowsService;

        // Check for heartbeat (JobHost reporting in a separate process)
        if (TryDetectHeartbeat()) return ServiceLifecycleMode.Heartbeat;

        // Default to Unknown (cannot control service)
        _logger.LogWarning("Could not auto-detect deployment mode. Defaulting to Unknown.");
        return ServiceLifecycleMode.Unknown;
    }

    private bool TryDetectRunningJobHostProcess()
    {
        try
        {
            // Matches processes named exactly CalvoRia.JobHost; any number above zero counts, and
            // only the first one's ID is logged.
            var processes = System.Diagnostics.Process.GetProcessesByName("CalvoRia.JobHost");
            if (processes.Length > 0)
            {
                _logger.LogInformation("Found running JobHost process (PID: {ProcessId}). Using Process mode.",
                    processes[0].Id);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // A failure while listing processes counts as not found, so detection moves on to the
            // Windows service and heartbeat probes.
            _logger.LogWarning(ex, "Error detecting running JobHost process.");
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool TryDetectWindowsService()
    {
        try
        {
            using var service = new System.ServiceProcess.ServiceController(_settings.ServiceName);
            // Refresh discards cached values so that the property reads below query the service's
            // current state.
            service.Refresh();
            // If we can access ServiceController properties without exception, the service exists
            _ = service.Status; // Accessing Status throws if service doesn't exist
            _ = service.CanStop; // Accessing CanStop throws if service doesn't exist or access denied
            return true;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception
                                                   {
                                                       NativeErrorCode: 5
                                                   })
        {
            // Access denied - service exists but we can't control it
            _logger.LogWarning(
                "Windows Service '{ServiceName}' exists but access is denied. " +
                "Run the WebApp as Administrator or grant service control permissions. " +
                "Falling back to Process mode detection.",
                _settings.ServiceName);
            // Returning false lets detection go on to the heartbeat probe, because the process
            // probes have already run by this point.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Service doesn't exist
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is also reported as no service found.
            _logger.LogWarning(ex, "Error checking for Windows Service.");
            return false;
        }
    }

    private bool TryDetectHeartbeat()
    {
        try
        {
            // A scope lets a scoped repository be resolved from the root provider, and the scope
            // is disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var heartbeatRepository = scope.ServiceProvider.GetService<IHeartbeatRepository>();

            // No registered repository means heartbeat mode cannot apply.
            if (heartbeatRepository == null) return false;

            // Blocks on the async call because Create and its probes are synchronous.
            var heartbeat = heartbeatRepository.GetLatestHeartbeatAsync().GetAwaiter().GetResult();
            if (heartbeat == null) return false;

            var configuration = _serviceProvider.GetService<IConfiguration>();
            // A missing IConfiguration or a missing Heartbeat section falls back to the
            // HeartbeatConfig defaults.
            var heartbeatConfig = configuration?.GetSection("Heartbeat").Get<HeartbeatConfig>() ?? new HeartbeatConfig();

            var timeSinceLastSeen = DateTimeOffset.UtcNow - heartbeat.Timestamp;
            // The comparison is inclusive: with a threshold of 60, a heartbeat from 45s ago or
            // exactly 60s ago counts as live, and one from 90s ago does not.
            if (timeSinceLastSeen.TotalSeconds <= heartbeatConfig.StaleThresholdSeconds)
            {
                _logger.LogInformation(
                    "Found recent heartbeat ({SecondsSince:F0}s ago). Using Heartbeat mode (externally managed).",
                    timeSinceLastSeen.TotalSeconds);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error detecting heartbeat.");
            return false;
        }
    }

    private bool TryDetectSameProcess()
    {
        try
        {
            // Check if JobStorage is registered (Hangfire is available in-process)
            var jobStorage = _serviceProvider.GetService<JobStorage>();
            // Only the registration is checked, not whether a Hangfire server is actually
            // processing jobs.
            return jobStorage != null;
        }
        catch
        {
            // If service provider is disposed or unavailable, we can't be same process
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private WindowsServiceLifecycleManager CreateWindowsServiceManager()
    {
        // GetRequiredService throws if the logger is not registered, so a missing registration
        // surfaces from Create.
        var logger = _serviceProvider.GetRequiredService<ILogger<WindowsServiceLifecycleManager>>();
        return new WindowsServiceLifecycleManager(_settings, logger);
    }

    private ProcessLifecycleManager CreateProcessManager()
    {
        var logger = _serviceProvider.GetRequiredService<ILogger<ProcessLifecycleManager>>();
        return new ProcessLifecycleManager(_settings, logger);
    }

    private HeartbeatLifecycleManager CreateHeartbeatManager()
    {
        var repository = _serviceProvider.GetRequiredService<IHeartbeatRepository>();
        var configuration = _serviceProvider.GetRequiredService<IConfiguration>();
        // Reads the threshold the same way as TryDetectHeartbeat, so detection and the manager use
        // the same threshold.
        var heartbeatConfig = configuration.GetSection("Heartbeat").Get<HeartbeatConfig>() ?? new HeartbeatConfig();
        var logger = _serviceProvider.GetRequiredService<ILogger<HeartbeatLifecycleManager>>();
        return new HeartbeatLifecycleManager(repository, heartbeatConfig, logger);
    }

    private SameProcessLifecycleManager CreateSameProcessManager()
    {
        var appLifetime = _serviceProvider.GetRequiredService<IHostApplicationLifetime>();
        var hostEnvironment = _serviceProvider.GetRequiredService<IHostEnvironment>();
        var logger = _serviceProvider.GetRequiredService<ILogger<SameProcessLifecycleManager>>();

        return new SameProcessLifecycleManager(appLifetime, hostEnvironment, _settings, logger);
    }

    /// <summary>
    /// Reached both when detection finds nothing and when WindowsService is configured off Windows,
    /// and each time it logs at error level.
    /// </summary>
    private IServiceLifecycleManager CreateUnknownManager()
    {
        _logger.LogError(
            "Deployment mode is Unknown and could not be auto-detected. Service lifecycle management will not be available.");
        return new UnknownLifecycleManager(_serviceProvider.GetRequiredService<ILogger<UnknownLifecycleManager>>());
    }
}
