using CalvoRia.Modules.Payments.Features.CurrencyRates;
using CalvoRia.Modules.Payments.Features.Payments;
using CalvoRia.Modules.Payments.Features.Settlements;
using CalvoRia.Modules.Payments.Services;
using ErrorOr;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>Throws a handler's errors, so Hangfire's retry policy applies to them as to exceptions.</summary>
internal static class JobResult
{
    public static void ThrowIfError<T>(ErrorOr<T> result, string job, ILogger logger)
    {
        if (!result.IsError)
            return;
        var details = string.Join(", ", result.Errors.Select(e => e.Description));
        logger.LogError("{Job} failed: {Errors}", job, details);
        throw new InvalidOperationException($"{job} failed: {details}");
    }
}

/// <summary>Fetches new Soltevik payments into workflows.</summary>
public class PaymentIngestionJob(PaymentIngestionHandler handler, ILogger<PaymentIngestionJob> logger)
{
    [JobDisplayName("Payment Ingestion")]
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        => JobResult.ThrowIfError(await handler.ExecuteAsync(cancellationToken), "Payment ingestion", logger);
}

/// <summary>Fetches payment reversals and applies them to their workflows.</summary>
public class PaymentReversalIngestionJob(PaymentReversalIngestionHandler handler, ILogger<PaymentReversalIngestionJob> logger)
{
    [JobDisplayName("Payment Reversal Ingestion")]
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    [AutomaticRetry(Attempts = 0)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        => JobResult.ThrowIfError(await handler.ExecuteAsync(cancellationToken), "Payment reversal ingestion", logger);
}

/// <summary>Sends the ERP's currency rates to Soltevik.</summary>
public class CurrencyRateSyncJob(CurrencyRateSyncHandler handler, ILogger<CurrencyRateSyncJob> logger)
{
    [JobDisplayName("Currency Rate Sync")]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 3, DelaysInSeconds = new[] { 300, 900, 1800 }, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        => JobResult.ThrowIfError(await handler.ExecuteAsync(cancellationToken), "Currency rate sync", logger);
}

/// <summary>Fetches processor settlements from Soltevik and posts them to the ERP.</summary>
public class ProcessorSettlementSyncJob(ProcessorSettlementSyncHandler handler, ILogger<ProcessorSettlementSyncJob> logger)
{
    [JobDisplayName("Processor Settlement Sync")]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 3, DelaysInSeconds = new[] { 300, 900, 1800 }, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        => JobResult.ThrowIfError(await handler.ExecuteAsync(cancellationToken), "Processor settlement sync", logger);
}

/// <summary>Refreshes the tenant setup (short code, capabilities) from Soltevik; failures are logged by the service.</summary>
public class TenantConfigRefreshJob(SoltevikTenantConfigService service)
{
    [JobDisplayName("Tenant Config Refresh")]
    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => service.FetchAndStoreAsync(cancellationToken);
}

/// <summary>Fetches the tenant setup (short code) once at start; the 6-hourly refresh keeps it current.</summary>
public sealed class TenantConfigStartupFetch(IServiceScopeFactory scopes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<SoltevikTenantConfigService>().FetchAndStoreAsync(stoppingToken);
    }
}
