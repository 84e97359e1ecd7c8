/*
 * Controls a JobHost that runs as a separate operating-system process. The executable path is
 * resolved once in the constructor, and the running instance is found again by process name on
 * each status, start and stop call. The resolved path in _resolvedExecutablePath is shared by
 * every operation: it decides whether starting is possible and which process name is searched for.
 * Stop sends a window-close request before it kills the process. Restart is stop, a two-second
 * pause, then start, so a failed stop means start is never attempted.
 */
using System.Diagnostics;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>
/// No process handle or PID is kept between calls, so any process with the searched name counts as
/// the managed JobHost, even one launched elsewhere.
/// </summary>
public class ProcessLifecycleManager : IServiceLifecycleManager
{
    /// <summary>
    /// Used as the fallback process name when no path was resolved, and as the file-name stem
    /// ("CalvoRia.JobHost.exe") for both inference probes.
    /// </summary>
    private const string JobHostProcessName = "CalvoRia.JobHost";
    private readonly ServiceLifecycleSettings _settings;
    private readonly ILogger<ProcessLifecycleManager> _logger;
    /// <summary>
    /// Null when neither configuration nor a probe found a path. It is set only in the constructor,
    /// so an executable built later is not picked up by this instance.
    /// </summary>
    private readonly string? _resolvedExecutablePath;

    public ProcessLifecycleManager(ServiceLifecycleSettings settings, ILogger<ProcessLifecycleManager> logger)
    {
        _settings = settings;
        _logger = logger;
        _resolvedExecutablePath = ResolveExecutablePath();
    }

    /// <summary>
    /// Returns the configured ExecutablePath or, if empty, attempts to infer the
    /// JobHost executable path from the WebApp's own base directory.  This supports
    /// dev-mode scenarios where the operator sees "MissingConfig" because
    /// appsettings.json has no ExecutablePath set.
    /// </summary>
    private string? ResolveExecutablePath()
    {
        // A configured path is returned without checking that the file exists; GetStatusAsync and
        // StartAsync check that on each call.
        if (!string.IsNullOrWhiteSpace(_settings.ExecutablePath))
            return _settings.ExecutablePath;

        // Infer from sibling project layout: WebApp/bin/Debug/net10.0/ → JobHost/bin/Debug/net10.0/CalvoRia.JobHost.exe
        try
        {
            string webAppDir = AppContext.BaseDirectory;

            // 1. Check same directory first (e.g. both in root or same bin)
            string? sameDir = Path.Combine(webAppDir, $"{JobHostProcessName}.exe");
            // Both probes look only for a file ending in ".exe", so where the JobHost build has no
            // such extension, only a configured path works.
            if (File.Exists(sameDir))
            {
                _logger.LogInformation("Inferred JobHost executable path: {Path}", sameDir);
                return sameDir;
            }

            // 2. Try sibling project build output (WebApp/bin/... -> JobHost/bin/...)
            DirectoryInfo? webAppProject = new DirectoryInfo(webAppDir);
            // webAppProject = WebApp/bin/Debug/net10.0
            DirectoryInfo? binParent = webAppProject.Parent?.Parent?.Parent?.Parent;
            // Go up from net10.0 -> Debug -> bin -> WebApp -> parent (repo/temp/deploy root)
            if (binParent is not null)
            {
                // The build configuration and target framework folder names are copied from the
                // WebApp's own output path. For example, WebApp/bin/Release/net10.0 makes the
                // probe look in <root>/CalvoRia.JobHost/bin/Release/net10.0.
                string configuration = webAppProject.Parent?.Name ?? "Debug";
                string tfm = webAppProject.Name;
                // The candidate folder is named exactly like the process and sits directly under
                // the directory four levels above the base directory.
                string candidate = Path.Combine(binParent.FullName, JobHostProcessName, "bin", configuration, tfm, $"{JobHostProcessName}.exe");
                if (File.Exists(candidate))
                {
                    _logger.LogInformation("Inferred JobHost executable path from sibling project: {Path}", candidate);
                    return candidate;
                }
            }
        }
        catch (Exception ex)
        {
            // Probe failures such as IO or permission errors are logged only at debug level and
            // fall through to null, so construction never fails because of probing.
            _logger.LogDebug(ex, "Could not infer JobHost executable path.");
        }

        // Null makes StartAsync return MissingConfig and makes GetStatusAsync report CanStart as
        // false.
        return null;
    }

    public async Task<ErrorOr<ServiceStatus>> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Process? process = FindJobHostProcess();
            // Existence is checked again on every call, so a resolved file that is later deleted
            // is reported as not startable. The same flag feeds CanRestart below, because a
            // restart ends in StartAsync.
            bool canStart = _resolvedExecutablePath is not null && File.Exists(_resolvedExecutablePath);

            if (process is null)
            {
                return new ServiceStatus
                {
                    State = ServiceState.Stopped,
                    Mode = ServiceLifecycleMode.Process,
                    CanStart = canStart,
                    CanStop = false,
                    CanRestart = false,
                    Details = canStart
                        ? "Process not running"
                        : "Process not running (executable path not configured — start via Start-Dev.ps1 or configure ServiceLifecycle:ExecutablePath)"
                };
            }

            // Process.StartTime is in local time, hence DateTime.Now. Reading it can throw, for
            // example when access is denied; the catch below turns that into a StatusError.
            TimeSpan uptime = DateTime.Now - process.StartTime;
            return new ServiceStatus
            {
                State = ServiceState.Running,
                ProcessId = process.Id,
                Uptime = uptime,
                Mode = ServiceLifecycleMode.Process,
                CanStart = false,
                CanStop = true,
                CanRestart = canStart,
                Details = $"Process ID: {process.Id}, Uptime: {uptime:hh\\:mm\\:ss}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting process status.");
            return Error.Failure("StatusError", $"Failed to get process status: {ex.Message}");
        }
    }

    public async Task<ErrorOr<Success>> StartAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The missing-path case is checked first so that it yields a Validation error,
            // distinct from the NotFound error for a path that points nowhere.
            if (string.IsNullOrWhiteSpace(_resolvedExecutablePath))
                return Error.Validation("MissingConfig", "ExecutablePath is not configured and could not be inferred. Set ServiceLifecycle:ExecutablePath in appsettings.json or build the JobHost project.");

            if (!File.Exists(_resolvedExecutablePath))
                return Error.NotFound("ExecutableNotFound", $"Executable not found at: {_resolvedExecutablePath}");

            // Start is idempotent: if a process with the matching name is already running, it
            // returns success without launching a second copy.
            Process? existingProcess = FindJobHostProcess();
            if (existingProcess is not null)
            {
                _logger.LogWarning("JobHost process is already running (PID: {ProcessId}).", existingProcess.Id);
                return Result.Success;
            }

            _logger.LogInformation("Starting JobHost process from '{ExecutablePath}'...", _resolvedExecutablePath);

            // A configured WorkingDirectory wins. Otherwise the executable's own folder is used,
            // so relative file paths inside the JobHost resolve beside the executable.
            string workingDirectory = _settings.WorkingDirectory ?? Path.GetDirectoryName(_resolvedExecutablePath)!;
            ProcessStartInfo startInfo = new()
            {
                FileName = _resolvedExecutablePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };

            // Output is not redirected, so the JobHost writes to its own new console window and
            // not to the WebApp's logs.
            Process? process = Process.Start(startInfo);
            if (process is null)
                return Error.Failure("StartError", "Failed to start process (Process.Start returned null).");

            // Wait a bit to check if process started successfully
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

            // The two-second wait only catches a crash at startup; a process that exits later is
            // still reported as started. A cancellation during the wait lands in the catch below
            // as StartError, even though the process was launched.
            if (process.HasExited)
                return Error.Failure("StartError", $"Process exited immediately with code {process.ExitCode}.");

            _logger.LogInformation("JobHost process started successfully (PID: {ProcessId}).", process.Id);
            return Result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting JobHost process.");
            return Error.Failure("StartError", $"Failed to start process: {ex.Message}");
        }
    }

    public async Task<ErrorOr<Success>> StopAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // The lookup is by name. If several processes match, only the first one is stopped.
            Process? process = FindJobHostProcess();
            if (process is null)
            {
                _logger.LogWarning("JobHost process is not running.");
                return Result.Success; // Already stopped
            }

            // A caller's timeout overrides the configured StopTimeout, but it bounds only the
            // graceful phase. For example, with 30 s, a process that ignores the close request
            // waits about 30 s, is killed, and then gets up to 10 s more.
            TimeSpan timeoutValue = timeout ?? _settings.StopTimeout;
            _logger.LogInformation(
                "Stopping JobHost process (PID: {ProcessId}, graceful: {Graceful}, timeout: {Timeout})...",
                process.Id, graceful, timeoutValue);

            // CloseMainWindow returns false when the process has no main window or the close
            // message cannot be sent; control then goes straight to the forced kill.
            if (graceful)
            {
                // Try to close gracefully first
                if (!process.CloseMainWindow())
                {
                    _logger.LogWarning("Failed to send close event to process. Will terminate forcefully.");
                    graceful = false;
                }
                else
                {
                    // CloseMainWindow() succeeded — give the process up to the timeout
                    // to exit cleanly before terminating it.
                    using CancellationTokenSource gracefulCts = new(timeoutValue);
                    bool exitedGracefully;
                    try
                    {
                        // Only the timeout token ends this wait; the caller's cancellationToken is
                        // not linked to it. An expired timeout surfaces as
                        // OperationCanceledException and is treated as not exited.
                        await process.WaitForExitAsync(gracefulCts.Token);
                        exitedGracefully = process.HasExited;
                    }
                    catch (OperationCanceledException)
                    {
                        exitedGracefully = false;
                    }

                    if (exitedGracefully)
                    {
                        _logger.LogInformation("JobHost process stopped gracefully.");
                        return Result.Success;
                    }

                    _logger.LogWarning("Process did not exit within timeout. Forcing termination.");
                }
            }

            // Force kill (either graceful=false or graceful timeout exceeded)
            process.Kill();

            using CancellationTokenSource killCts = new(TimeSpan.FromSeconds(10));
            bool exited;
            try
            {
                await process.WaitForExitAsync(killCts.Token);
                exited = process.HasExited;
            }
            catch (OperationCanceledException)
            {
                exited = false;
            }

            // Reached only when the process is still alive 10 seconds after Kill().
            if (!exited)
                return Error.Failure("StopTimeout", "Process did not terminate even after Kill() was called.");

            _logger.LogInformation("JobHost process terminated.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping JobHost process.");
            return Error.Failure("StopError", $"Failed to stop process: {ex.Message}");
        }
    }

    /// <summary>
    /// StopAsync returns success when nothing is running, so restart also acts as a plain start.
    /// Errors from StartAsync, such as MissingConfig, come back unchanged. A cancellation during
    /// the pause throws to the caller after the JobHost has already been stopped.
    /// </summary>
    public async Task<ErrorOr<Success>> RestartAsync(bool graceful = true, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Restarting JobHost process...");

        // Stop first
        ErrorOr<Success> stopResult = await StopAsync(graceful, timeout, cancellationToken);
        if (stopResult.IsError)
            return stopResult; // Propagate stop error (e.g. StopTimeout, StopError)

        // Wait a bit before restarting
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

        // Start again
        ErrorOr<Success> startResult = await StartAsync(cancellationToken);
        if (startResult.IsError)
            return startResult; // Propagate start error

        _logger.LogInformation("JobHost process restarted successfully.");
        return Result.Success;
    }

    private Process? FindJobHostProcess()
    {
        try
        {
            // GetProcessesByName expects a name without extension. For example,
            // C:\svc\CalvoRia.JobHost.exe gives "CalvoRia.JobHost", and a custom executable name
            // changes the name that is searched for.
            string processName = !string.IsNullOrWhiteSpace(_resolvedExecutablePath)
                ? Path.GetFileNameWithoutExtension(_resolvedExecutablePath)
                : JobHostProcessName;
            // When several processes share the name, the first entry in the returned array is
            // used.
            return Process.GetProcessesByName(processName).FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding JobHost process.");
            // Returning null makes callers treat the JobHost as not running: status reports
            // Stopped, Start tries to launch it, and Stop returns success.
            return null;
        }
    }
}
