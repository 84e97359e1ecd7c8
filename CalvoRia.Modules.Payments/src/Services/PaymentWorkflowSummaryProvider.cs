/*
 * Builds the payments entry of the monitoring summary from two queries in a scope of its own. One
 * groups every workflow by status, giving the per-status, total and failed counts. The other
 * counts workflows whose retry count has reached the configured limit. Any exception is logged and
 * turned into an empty summary that carries only the workflow type, so a database fault shows as
 * zeros on the page instead of an error.
 */
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>Payment workflow counts per status for the monitoring pages.</summary>
public sealed class PaymentWorkflowSummaryProvider(
    IServiceScopeFactory scopeFactory,
    IConfiguration configuration,
    ILogger<PaymentWorkflowSummaryProvider> logger) : IWorkflowSummaryProvider
{
    /// <summary>
    /// These are the statuses counted as failed. A status missing from this list still appears in
    /// StatusCounts and TotalCount, but never in FailedCount.
    /// </summary>
    private static readonly PaymentWorkflowStatus[] Failed =
    [
        PaymentWorkflowStatus.ErpCreationFailed, PaymentWorkflowStatus.FiscalizationFailed, PaymentWorkflowStatus.GatewayUpdateFailed,
        PaymentWorkflowStatus.RequiresManualReview, PaymentWorkflowStatus.Failed_SoltevikUpdate, PaymentWorkflowStatus.Failed_Fiscalisation,
        PaymentWorkflowStatus.Failed_FiscalizationConflict
    ];

    public string WorkflowType => "Payment";
    public string DisplayName => "Payments";

    public async Task<WorkflowStatusSummary> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<PaymentsDbContext>();
            var grouped = await db.PaymentWorkflows
                .GroupBy(w => w.Status)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);
            // The limit is read on each call. StuckCount ignores status, so one workflow at the
            // limit can count as both failed and stuck, and a limit of 0 counts every workflow as
            // stuck.
            var maxRetries = configuration.GetValue(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
            return new WorkflowStatusSummary
            {
                WorkflowType = WorkflowType,
                StatusCounts = grouped.ToDictionary(x => x.Key.ToString(), x => x.Count),
                TotalCount = grouped.Sum(x => x.Count),
                FailedCount = grouped.Where(x => Failed.Contains(x.Key)).Sum(x => x.Count),
                StuckCount = await db.PaymentWorkflows.CountAsync(w => w.RetryCount >= maxRetries, cancellationToken)
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error retrieving payment workflow status summary");
            return new WorkflowStatusSummary { WorkflowType = WorkflowType };
        }
    }
}
