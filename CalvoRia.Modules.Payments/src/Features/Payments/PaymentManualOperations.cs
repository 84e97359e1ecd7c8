/*
 * Wraps payment processing entry points as manual operations. The base class reports Running
 * progress under the concrete type's name, runs the subclass's RunAsync, and turns its result into
 * a succeeded or failed OperationResult with the elapsed time. The subclasses run one workflow's
 * due stage, all pending workflows, a payment ingestion, or the workflows in a given set of
 * statuses.
 */
using System.Diagnostics;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Contracts.Operations;
using ErrorOr;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>
/// The manual operations the payment pages start by name (the web app resolves them keyed by <c>OperationType</c>):
/// one workflow's due stage (the details page), every pending workflow, one stage's workflows and a Soltevik sync (the search page).
/// </summary>
public abstract class PaymentManualOperation : IManualOperation<IReadOnlyDictionary<string, string>>
{
    /// <summary>
    /// Only the first error's description reaches a failed result, and the summary is dropped on
    /// failure. An exception thrown by RunAsync propagates without any OperationResult.
    /// </summary>
    public async Task<OperationResult> ExecuteAsync(IReadOnlyDictionary<string, string> request, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        progress.Report(new OperationProgress(OperationStatus.Running, GetType().Name));
        var (result, summary) = await RunAsync(request, cancellationToken);
        return result.IsError
            ? OperationResult.Failed(result.FirstError.Description, Stopwatch.GetElapsedTime(started))
            : OperationResult.Succeeded(summary, Stopwatch.GetElapsedTime(started));
    }

    protected abstract Task<(ErrorOr<Success> Result, Dictionary<string, string> Summary)> RunAsync(IReadOnlyDictionary<string, string> request, CancellationToken cancellationToken);
}

public sealed class ProcessWorkflowStepOperation(PaymentWorkflowRunner runner) : PaymentManualOperation
{
    public const string OperationType = "ProcessWorkflowStep";

    protected override async Task<(ErrorOr<Success>, Dictionary<string, string>)> RunAsync(IReadOnlyDictionary<string, string> request, CancellationToken cancellationToken)
    {
        // A missing key or a value that is not a GUID returns a validation error with an empty
        // summary, and the runner is never called.
        if (!Guid.TryParse(request.GetValueOrDefault("workflowId"), out var workflowId))
            return (Error.Validation("PaymentWorkflow.Id", "workflowId is missing or not a GUID."), []);
        return (await runner.RunAsync(workflowId, cancellationToken), new() { ["workflowId"] = workflowId.ToString() });
    }
}

public sealed class ProcessAllPendingOperation(PaymentWorkflowRunner runner) : PaymentManualOperation
{
    public const string OperationType = "ProcessAllPending";

    protected override async Task<(ErrorOr<Success>, Dictionary<string, string>)> RunAsync(IReadOnlyDictionary<string, string> request, CancellationToken cancellationToken)
    {
        await runner.RunPendingAsync(cancellationToken);
        // RunPendingAsync returns no result, so this reports success whenever it returns. Failures
        // of individual workflows appear only in its log.
        return (Result.Success, new() { ["processed"] = "pending workflows" });
    }
}

public sealed class PaymentSyncOperation(PaymentIngestionHandler ingestion) : PaymentManualOperation
{
    public const string OperationType = "PaymentSync";

    protected override async Task<(ErrorOr<Success>, Dictionary<string, string>)> RunAsync(IReadOnlyDictionary<string, string> request, CancellationToken cancellationToken) =>
        (await ingestion.ExecuteAsync(cancellationToken), new() { ["synced"] = "Soltevik payments" });
}

/// <summary>"BulkErpCreation", "BulkFiscalization", "BulkCompletion": the processor's run limited to the workflows waiting at one stage.</summary>
public sealed class PaymentStageOperation(PaymentWorkflowRunner runner, PaymentWorkflowStatus[] stage) : PaymentManualOperation
{
    protected override async Task<(ErrorOr<Success>, Dictionary<string, string>)> RunAsync(IReadOnlyDictionary<string, string> request, CancellationToken cancellationToken)
    {
        // The operation succeeds even when some workflows fail, and those failures show only in
        // the counts. For example, 5 workflows with 2 failures give workflows "5" and failed "2".
        var (count, failed) = await runner.RunStatusesAsync(stage, cancellationToken);
        return (Result.Success, new() { ["workflows"] = count.ToString(), ["failed"] = failed.ToString() });
    }
}
