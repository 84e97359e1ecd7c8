/*
 * Turns the outcome of one processing stage into changes on a tracked payment workflow. Every
 * Record method goes through Apply, which sets the status, the last message and the attempt time
 * and queues a history row in the injected context. Each method then adjusts the retry count for
 * its outcome: validation and terminal failures raise it to the limit, retryable failures add one,
 * and success resets it to zero. Terminal and retryable failures are also written to the chosen
 * error logger, which saves on its own.
 */
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>
/// Writes a stage's conclusion onto the workflow and its history (saved by the caller); terminal and retryable
/// failures also go to the workflow error log. A halted workflow has its retry count at <c>Workflow:MaxRetries</c>
/// (default 5), which is where the processor stops picking it up.
/// </summary>
public sealed class WorkflowFailureRecorder(
    IPaymentDbContext dbContext,
    IEnumerable<IWorkflowErrorLogger> errorLoggers,
    IConfiguration configuration,
    ILogger<WorkflowFailureRecorder> logger) : IWorkflowFailureRecorder
{
    public const string WorkflowType = "Payment";

    /// <summary>Other modules register their own IWorkflowErrorLogger too; payment errors go to payments.db.</summary>
    private readonly IWorkflowErrorLogger errorLogger = errorLoggers.OfType<PaymentWorkflowErrorLogger>().FirstOrDefault() ?? errorLoggers.Last();

    private int MaxRetries => configuration.GetValue(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);

    public void RecordValidation(WorkflowFailureContext context, PaymentWorkflowStatus status, string message)
    {
        Apply(context, status, message, isError: true);
        // Math.Max raises the count without ever lowering it. With MaxRetries 5, a count of 2
        // becomes 5 and a count of 7 stays 7.
        context.Workflow.RetryCount = Math.Max(context.Workflow.RetryCount, MaxRetries);
    }

    /// <summary>
    /// An awaiting outcome is not an error: its history row has IsError false, no warning is logged
    /// and the retry count is left as it was.
    /// </summary>
    public void RecordAwaiting(WorkflowFailureContext context, PaymentWorkflowStatus status, string detail)
        => Apply(context, status, "Awaiting: " + detail, isError: false);

    public async Task RecordTerminalAsync(WorkflowFailureContext context, PaymentWorkflowStatus status, string message, CancellationToken cancellationToken = default)
    {
        Apply(context, status, message, isError: true);
        context.Workflow.RetryCount = Math.Max(context.Workflow.RetryCount, MaxRetries);
        // The error log receives the full message prefixed with the job name, while the workflow
        // and history keep at most 2000 characters of it.
        await errorLogger.LogErrorAsync(context.Workflow.Id, WorkflowType, $"{context.JobName}: {message}", null, cancellationToken);
    }

    public async Task RecordRetryableAsync(WorkflowFailureContext context, PaymentWorkflowStatus status, string message, string? stackTrace = null, CancellationToken cancellationToken = default)
    {
        Apply(context, status, message, isError: true);
        // Starting from zero after a success, the fifth retryable failure in a row brings the
        // count to a limit of 5.
        context.Workflow.RetryCount++;
        await errorLogger.LogErrorAsync(context.Workflow.Id, WorkflowType, $"{context.JobName}: {message}", stackTrace, cancellationToken);
    }

    public void RecordSuccess(WorkflowFailureContext context, string message)
    {
        // Apply keeps the current status and stores the message as LastErrorMessage, which the
        // next line clears again, so the success message survives only in the history row.
        context.Workflow.RetryCount = 0;
        Apply(context, context.Workflow.Status, message, isError: false);
        context.Workflow.LastErrorMessage = null;
    }

    private void Apply(WorkflowFailureContext context, PaymentWorkflowStatus status, string message, bool isError)
    {
        var workflow = context.Workflow;
        // The workflow's LastErrorMessage and the history row both receive this same cut text.
        var text = message.Length > 2000 ? message[..2000] : message;
        workflow.Status = status;
        workflow.LastErrorMessage = text;
        workflow.LastAttemptedAt = DateTimeOffset.UtcNow;
        // OldStatus comes from the context's entry status, not from the workflow's status just
        // before this call. Several Apply calls in one stage therefore all record the same
        // starting status.
        dbContext.PaymentWorkflowHistories.Add(new PaymentWorkflowHistory
        {
            PaymentWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = context.JobName,
            IsError = isError,
            Message = text,
            OldStatus = context.EntryStatus,
            NewStatus = status
        });
        // Only error outcomes reach the application log; awaiting and success outcomes are
        // recorded solely in the history.
        if (isError)
            logger.LogWarning("Payment workflow {WorkflowId} {OldStatus} -> {NewStatus} in {Job}: {Message}",
                workflow.Id, context.EntryStatus, status, context.JobName, text);
    }
}
