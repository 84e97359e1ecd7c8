using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>Tells Soltevik that a payment could not be posted to the ERP, so it can clear or fail the attempt.</summary>
public interface IErpFailureReporter
{
    Task ReportAsync(string paymentId, SoltevikErpFailureCategory category, string message, CancellationToken cancellationToken = default);
}

/// <summary>Reports through a scope of its own; a report that does not arrive is logged, never thrown.</summary>
public sealed class ErpFailureReporter(IServiceScopeFactory scopeFactory, ILogger<ErpFailureReporter> logger) : IErpFailureReporter
{
    public async Task ReportAsync(string paymentId, SoltevikErpFailureCategory category, string message, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var result = await scope.ServiceProvider.GetRequiredService<ISoltevikService>().ReportErpFailureAsync(new SoltevikErpFailureDto
            {
                PaymentId = paymentId,
                Stage = SoltevikFailureStage.ErpPosting,
                Category = category,
                Message = message
            }, cancellationToken);
            if (result.IsError)
                logger.LogWarning("Soltevik did not take the ERP failure of payment {PaymentId}: {Error}", paymentId, result.FirstError.Description);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not report the ERP failure of payment {PaymentId} to Soltevik", paymentId);
        }
    }
}
