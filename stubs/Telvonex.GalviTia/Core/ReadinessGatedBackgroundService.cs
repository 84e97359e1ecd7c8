// Stand-in for Telvonex.GalviTia.Core.Hosting.ReadinessGatedBackgroundService (maker's library, not available):
// a BackgroundService whose work starts only after the ReadinessGate opens.
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Telvonex.GalviTia.Core.Hosting;

public abstract class ReadinessGatedBackgroundService(ReadinessGate readinessGate, ILogger logger) : BackgroundService
{
    protected abstract Task ExecuteReadyAsync(CancellationToken stoppingToken);

    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await readinessGate.WaitAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        logger.LogDebug("Readiness gate open; starting {Service}", GetType().Name);
        await ExecuteReadyAsync(stoppingToken);
    }
}
