using System.Collections.Concurrent;
using System.Diagnostics;
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.WebApp.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// Runs a module's <see cref="IManualOperation{TRequest}"/> in its own scope, one at a time per
/// lock group (an exclusive operation waits for the whole group), within its timeout, and passes
/// its progress and result to the operation's group on <see cref="SyncOperationsHub"/>.
/// </summary>
public sealed class ManualOperationRunner(
    IServiceScopeFactory scopeFactory,
    IHubContext<SyncOperationsHub> hub,
    ILogger<ManualOperationRunner> logger)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public async Task<OperationResult> RunAsync<TRequest>(string operationId, TRequest request, CancellationToken cancellationToken = default)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        return await RunAsync(operationId, scope.ServiceProvider.GetService<IManualOperation<TRequest>>(), request,
            $"No manual operation handles {typeof(TRequest).Name}.", cancellationToken);
    }

    /// <summary>Runs the operation a module registered under <paramref name="operationType"/> (keyed) with named parameters.</summary>
    public async Task<OperationResult> RunAsync(string operationType, IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        return await RunAsync($"{operationType}:{Guid.NewGuid():N}", scope.ServiceProvider.GetKeyedService<IManualOperation<IReadOnlyDictionary<string, string>>>(operationType),
            parameters, $"No module offers the manual operation {operationType}.", cancellationToken);
    }

    private async Task<OperationResult> RunAsync<TRequest>(string operationId, IManualOperation<TRequest>? operation, TRequest request, string missing, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        if (operation is null)
            return await CompleteAsync(operationId, OperationResult.Failed(missing, stopwatch.Elapsed));

        var gate = operation.LockGroup is { } group ? _locks.GetOrAdd(group, _ => new SemaphoreSlim(1, 1)) : null;
        if (gate is not null && !await gate.WaitAsync(operation.IsExclusiveInLockGroup ? Timeout.InfiniteTimeSpan : TimeSpan.Zero, cancellationToken))
            return await CompleteAsync(operationId, OperationResult.Conflict($"Another {operation.LockGroup} operation is running.", stopwatch.Elapsed));

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (operation.Timeout is { } limit)
                timeout.CancelAfter(limit);
            var progress = new HubProgress(p => _ = hub.Clients.Group(operationId).SendAsync(SyncOperationsHub.ProgressMethod, operationId, p));
            var result = await operation.ExecuteAsync(request, progress, timeout.Token);
            return await CompleteAsync(operationId, result);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return await CompleteAsync(operationId, OperationResult.Failed($"Timed out after {operation.Timeout}.", stopwatch.Elapsed));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Manual operation {OperationId} failed", operationId);
            return await CompleteAsync(operationId, OperationResult.Failed(ex.Message, stopwatch.Elapsed));
        }
        finally
        {
            gate?.Release();
        }
    }

    private async Task<OperationResult> CompleteAsync(string operationId, OperationResult result)
    {
        await hub.Clients.Group(operationId).SendAsync(SyncOperationsHub.CompletedMethod, operationId, result);
        return result;
    }

    /// <summary>Reports in the caller's order (Progress&lt;T&gt; would post each report to the thread pool).</summary>
    private sealed class HubProgress(Action<OperationProgress> report) : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value) => report(value);
    }
}
