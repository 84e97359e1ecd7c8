// Stand-in for the maker's Telvonex.Windows.Host library: host registration and the heartbeat watch that CalvoRia.WebApp's
// AddServiceLifecycle wires up. The real library talks to the Windows service manager; this one runs as a plain
// hosted service on any OS: it asks the app's heartbeat sources when the job loop last reported, checks whether the
// job host process runs, logs when the heartbeat goes stale or recovers, and writes the state to a status file.
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telvonex.Windows.Host.Abstractions;
using Telvonex.Windows.Host.Configuration;

namespace Telvonex.Windows.Host.Abstractions
{
    /// <summary>Tells the host when the app's job loop last reported in.</summary>
    public interface IHostHeartbeatSource
    {
        /// <summary>The time of the latest heartbeat, or null when none was recorded.</summary>
        Task<DateTimeOffset?> GetLastHeartbeatAsync(CancellationToken cancellationToken = default);
    }
}

namespace Telvonex.Windows.Host.Configuration
{
    public sealed class WindowsHostSettings
    {
        /// <summary>Name of the job host process whose presence the host watches.</summary>
        public string? JobHostProcessName { get; set; }

        /// <summary>A heartbeat older than this many seconds counts as stale.</summary>
        public int HeartbeatStaleThresholdSeconds { get; set; } = 120;
    }
}

namespace Telvonex.Windows.Host.DependencyInjection
{
    public static class WindowsHostServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the host for the service <paramref name="serviceName"/>: its settings (the section named after
        /// the service, then <paramref name="configure"/>, run when the settings are first read) and the heartbeat
        /// watch loop.
        /// </summary>
        public static IServiceCollection AddTelvonexWindowsHost(
            this IServiceCollection services,
            string serviceName,
            IConfiguration configuration,
            Action<WindowsHostSettings> configure)
        {
            services.AddOptions<WindowsHostSettings>().Bind(configuration.GetSection(serviceName)).Configure(configure);
            var statusDirectory = configuration["DataDirectory"] is { Length: > 0 } data ? data : Path.GetTempPath();
            services.AddHostedService(sp => new HeartbeatWatch(
                serviceName,
                Path.Combine(statusDirectory, $"{serviceName}.host-status.json"),
                sp.GetRequiredService<IOptions<WindowsHostSettings>>().Value,
                sp.GetServices<IHostHeartbeatSource>,
                sp.GetRequiredService<ILogger<HeartbeatWatch>>()));
            return services;
        }
    }

    internal sealed class HeartbeatWatch(
        string serviceName,
        string statusFile,
        WindowsHostSettings settings,
        Func<IEnumerable<IHostHeartbeatSource>> sources,
        ILogger<HeartbeatWatch> logger) : BackgroundService
    {
        private bool? _stale;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("{Service} host started without the Windows service manager; watching heartbeats every {Interval}",
                serviceName, Interval);
            using var timer = new PeriodicTimer(Interval);
            do
            {
                try
                {
                    await CheckAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "{Service} heartbeat check failed", serviceName);
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }

        /// <summary>Four checks per stale threshold, so staleness is seen within a quarter of it.</summary>
        private TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, settings.HeartbeatStaleThresholdSeconds / 4));

        private async Task CheckAsync(CancellationToken cancellationToken)
        {
            DateTimeOffset? last = null;
            foreach (var source in sources())
            {
                var beat = await source.GetLastHeartbeatAsync(cancellationToken);
                if (beat > last || last is null) last = beat;
            }

            var now = DateTimeOffset.UtcNow;
            var stale = last is null || (now - last.Value).TotalSeconds > settings.HeartbeatStaleThresholdSeconds;
            var jobHostRunning = settings.JobHostProcessName is { Length: > 0 } name && Process.GetProcessesByName(name).Length > 0;

            if (stale != _stale)
            {
                if (stale) logger.LogWarning("{Service} heartbeat is stale (last {LastHeartbeat})", serviceName, last);
                else logger.LogInformation("{Service} heartbeat is fresh (last {LastHeartbeat})", serviceName, last);
                _stale = stale;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(statusFile)!);
            await File.WriteAllTextAsync(statusFile, JsonSerializer.Serialize(new
            {
                service = serviceName,
                checkedAt = now,
                lastHeartbeat = last,
                stale,
                jobHostProcess = settings.JobHostProcessName,
                jobHostRunning,
            }), cancellationToken);
        }
    }
}
