using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Domain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>
/// Writes workflow errors to payments.db's WorkflowErrorLogs through a context of its own, so the entry is kept
/// whatever the failing workflow's context does; a failure to log is itself only logged.
/// </summary>
public sealed class PaymentWorkflowErrorLogger(IServiceScopeFactory scopeFactory, ILogger<PaymentWorkflowErrorLogger> logger)
    : IWorkflowErrorLogger
{
    public async Task LogErrorAsync(Guid workflowId, string workflowType, string errorMessage, string? stackTrace = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<PaymentsDbContext>();
            db.WorkflowErrorLogs.Add(WorkflowErrorLog.Create(workflowId, workflowType, errorMessage, stackTrace));
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to log workflow error for {WorkflowId}", workflowId);
        }
    }
}
