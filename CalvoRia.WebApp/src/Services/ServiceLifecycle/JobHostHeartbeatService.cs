using System.Runtime.InteropServices;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.WebApp.Services.Monitoring;
using Hangfire;

namespace CalvoRia.WebApp.Services.ServiceLifecycle;

/// <summary>
/// The job loop's heartbeat. The jobs run on this process's Hangfire server, so while that server runs and
/// <c>Heartbeat:Enabled</c> is true, this records a <see cref="ServiceHeartbeat"/> every <c>Heartbeat:IntervalSeconds</c>
/// for its readers: the schedules page, the host's heartbeat watch, Sync Status Push and the Soltevik lookups that
/// name this engine by it.
/// </summary>
public sealed class JobHostHeartbeatService(
    JobStorage storage,
    IHeartbeatRepository heartbeats,
    IServiceScopeFactory scopes,
    IConfiguration configuration,
    TimeProvider time,
    ILogger<JobHostHeartbeatService> logger) : BackgroundService
{
    private readonly DateTimeOffset _startedAt = time.GetUtcNow();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = configuration.GetSection(HeartbeatConfigurationKeys.SectionName).Get<HeartbeatConfig>() ?? new HeartbeatConfig();
        if (!settings.Enabled)
            return;

        // Every second until this process's Hangfire server has announced itself, then every interval.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), time);
        do
        {
            try
            {
                if (!await BeatAsync(stoppingToken))
                    continue;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Heartbeat not recorded");
            }

            timer.Period = TimeSpan.FromSeconds(Math.Max(1, settings.IntervalSeconds));
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task<bool> BeatAsync(CancellationToken cancellationToken)
    {
        var api = storage.GetMonitoringApi();
        // Hangfire names a server "<machine>:<process id>:<guid>": only this process's own server counts.
        var server = api.Servers().FirstOrDefault(s => s.Name.Contains($":{Environment.ProcessId}:"));
        if (server is null)
            return false;

        await using var scope = scopes.CreateAsyncScope();
        var health = await scope.ServiceProvider.GetRequiredService<IHealthCheckService>().CheckHealthAsync(cancellationToken);
        var active = (int)api.ProcessingCount();
        await heartbeats.UpsertHeartbeatAsync(new ServiceHeartbeat
        {
            Id = Guid.NewGuid(),
            InstanceId = Environment.MachineName,
            MachineName = Environment.MachineName,
            Version = typeof(SyncWebApp).Assembly.GetName().Version?.ToString(3) ?? string.Empty,
            StartedAt = _startedAt,
            Timestamp = time.GetUtcNow(),
            ActiveJobCount = active,
            WorkerCount = server.WorkersCount,
            IsProcessing = active > 0,
            MemoryUsageMB = Environment.WorkingSet / (1024d * 1024d),
            OperatingSystem = RuntimeInformation.OSDescription,
            HealthChecks = health.Components.ToDictionary(c => c.Name, c => new ComponentHealthInfo
            {
                Status = c.Status.ToString(),
                Description = c.Description,
                DurationMs = c.DurationMs,
            }),
        }, cancellationToken);
        return true;
    }
}
