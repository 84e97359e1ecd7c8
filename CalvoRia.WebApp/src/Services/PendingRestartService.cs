using CalvoRia.SharedKernel.Contracts.Infrastructure;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// Settings that only take effect at start: the values the engine started with are kept when the
/// host starts, and a defined restart-bound setting whose effective value now differs is pending.
/// </summary>
public sealed class PendingRestartService(IConfiguration configuration, IConfigurationRepository definitions, TimeProvider time) : IHostedService
{
    private Dictionary<string, string?> _started = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.OrdinalIgnoreCase);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _started = configuration.AsEnumerable().ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task<List<PendingRestartSummary>> GetPendingChangesAsync(CancellationToken cancellationToken = default)
    {
        var pending = new List<PendingRestartSummary>();
        foreach (var definition in await definitions.GetAllDefinitionsAsync(cancellationToken))
        {
            if (!definition.RequiresRestart || _started.GetValueOrDefault(definition.Key) == configuration[definition.Key])
                continue;
            DateTimeOffset seen;
            lock (_seen)
            {
                if (!_seen.TryGetValue(definition.Key, out seen))
                    _seen[definition.Key] = seen = time.GetUtcNow();
            }
            pending.Add(new PendingRestartSummary(definition.Key, definition.DisplayName ?? definition.Description, definition.RestartReason,
                definition.Category, seen, null));
        }
        return pending;
    }

    public async Task<bool> HasPendingChangesAsync(CancellationToken cancellationToken = default) =>
        (await GetPendingChangesAsync(cancellationToken)).Count > 0;
}
