using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Configuration;
using ErrorOr;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>
/// The payment processor: takes every workflow not finished, not halted (retry count under
/// <c>Workflow:MaxRetries</c>) and not archived, and runs the stage its status calls for: ERP receipt, fiscalisation
/// or completion. Events drive the same stages as they happen; this catches what they left (failures, awaiting).
/// </summary>
public class PaymentWorkflowRunner(
    IPaymentDbContext dbContext,
    ErpCreationHandler erpCreation,
    FiscalizationHandler fiscalization,
    PaymentCompletionHandler completion,
    IConfiguration configuration,
    ILogger<PaymentWorkflowRunner> logger)
{
    private static readonly PaymentWorkflowStatus[] Runnable =
    [
        PaymentWorkflowStatus.Received, PaymentWorkflowStatus.ErpCreationFailed,
        PaymentWorkflowStatus.ReceiptCreated, PaymentWorkflowStatus.FiscalizationFailed,
        PaymentWorkflowStatus.Processing, PaymentWorkflowStatus.Failed_SoltevikUpdate, PaymentWorkflowStatus.Failed_Fiscalisation
    ];

    [JobDisplayName("Payment Processor")]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 0)]
    public async Task RunPendingAsync(CancellationToken cancellationToken = default)
    {
        var (count, failed) = await RunStatusesAsync(Runnable, cancellationToken);
        logger.LogInformation("Payment processor ran {Count} workflows, {Failed} did not finish their stage", count, failed);
    }

    /// <summary>Runs the due stage of every workflow in one of <paramref name="statuses"/> that is not halted or archived.</summary>
    internal async Task<(int Count, int Failed)> RunStatusesAsync(PaymentWorkflowStatus[] statuses, CancellationToken cancellationToken)
    {
        var maxRetries = configuration.GetValue(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
        var ids = await dbContext.PaymentWorkflows
            .Where(w => statuses.Contains(w.Status) && w.RetryCount < maxRetries && w.DeletedTimestamp == null)
            .OrderBy(w => w.LastAttemptedAtTimestamp)
            .Select(w => w.Id)
            .ToListAsync(cancellationToken);

        var failed = 0;
        foreach (var id in ids)
        {
            var result = await RunAsync(id, cancellationToken);
            if (result.IsError)
                failed++;
        }

        return (ids.Count, failed);
    }

    /// <summary>Runs the stage due for one workflow.</summary>
    public async Task<ErrorOr<Success>> RunAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        var workflow = await dbContext.PaymentWorkflows.FindAsync([workflowId], cancellationToken);
        if (workflow is null)
            return Error.NotFound("PaymentWorkflow.NotFound", $"Workflow {workflowId} not found");

        switch (workflow.Status)
        {
            case PaymentWorkflowStatus.Received or PaymentWorkflowStatus.ErpCreationFailed:
                return await erpCreation.ExecuteForWorkflowAsync(workflowId, cancellationToken);
            case PaymentWorkflowStatus.ReceiptCreated or PaymentWorkflowStatus.FiscalizationFailed:
                return await fiscalization.ExecuteForWorkflowAsync(workflowId, cancellationToken);
            case PaymentWorkflowStatus.Processing or PaymentWorkflowStatus.Failed_SoltevikUpdate or PaymentWorkflowStatus.Failed_Fiscalisation:
                // Completion takes a fiscalised (Processing) workflow; a failed or awaiting completion goes back to it.
                workflow.Status = PaymentWorkflowStatus.Processing;
                return await completion.ExecuteForWorkflowAsync(workflowId, cancellationToken);
            default:
                return Error.Validation("PaymentWorkflow.NothingToRun", $"Workflow is {workflow.Status}; no stage is due.");
        }
    }
}
