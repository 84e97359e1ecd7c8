using System.Collections.Concurrent;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Infrastructure.Soltevik;

/// <summary>
/// Which capability families Soltevik has made live for this engine, as its
/// <c>instances/{instanceId}/sync/capabilities</c> answer last said. The instance is the one the latest local
/// heartbeat names (the machine name before any heartbeat). Nothing is live until the first refresh; a failed
/// refresh keeps what was known.
/// </summary>
public sealed class SoltevikCapabilitiesProvider(IServiceScopeFactory scopeFactory, ILogger<SoltevikCapabilitiesProvider> logger)
    : ISoltevikCapabilities
{
    private volatile IReadOnlyDictionary<string, bool> _live = new Dictionary<string, bool>();

    public bool IsLive(string capability) => _live.TryGetValue(capability, out var live) && live;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var heartbeats = scope.ServiceProvider.GetService<IHeartbeatRepository>();
            var heartbeat = heartbeats is null ? null : await heartbeats.GetLatestHeartbeatAsync(cancellationToken);
            var instanceId = heartbeat?.InstanceId ?? Environment.MachineName;
            var result = await scope.ServiceProvider.GetRequiredService<ISoltevikService>()
                .GetSyncCapabilitiesAsync(instanceId, cancellationToken);
            if (result.IsError)
            {
                logger.LogWarning("Could not refresh Soltevik capabilities: {Error}", result.FirstError.Description);
                return;
            }

            _live = new ConcurrentDictionary<string, bool>(result.Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Could not refresh Soltevik capabilities");
        }
    }
}
