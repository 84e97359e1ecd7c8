using CalvoRia.Modules.Payments.Domain;
using ErrorOr;

namespace CalvoRia.Modules.Payments.Application;

/// <summary>The workflow a stage works on, the stage (job) name and the status the workflow had when the stage began.</summary>
public sealed record WorkflowFailureContext(PaymentWorkflow Workflow, string JobName, PaymentWorkflowStatus EntryStatus);

/// <summary>
/// Records a stage's conclusion on the workflow (status, last error, retry count) and its history; the caller saves.
/// Retryable failures count towards <c>Workflow:MaxRetries</c>; refusals and terminal failures halt the workflow
/// (retry count set to the limit) so the processor leaves it to an operator; awaiting spends no retry.
/// </summary>
public interface IWorkflowFailureRecorder
{
    void RecordValidation(WorkflowFailureContext context, PaymentWorkflowStatus status, string message);
    void RecordAwaiting(WorkflowFailureContext context, PaymentWorkflowStatus status, string detail);
    Task RecordTerminalAsync(WorkflowFailureContext context, PaymentWorkflowStatus status, string message, CancellationToken cancellationToken = default);
    Task RecordRetryableAsync(WorkflowFailureContext context, PaymentWorkflowStatus status, string message, string? stackTrace = null, CancellationToken cancellationToken = default);
    void RecordSuccess(WorkflowFailureContext context, string message);
}

/// <summary>The errors a payment stage returns, coded <c>{stage}.{kind}</c>.</summary>
public static class PaymentStageErrors
{
    public static Error Refused(string stage, string message) => Error.Validation($"{stage}.Refused", message);

    public static Error Awaiting(string stage, string message) => Error.Conflict($"{stage}.Awaiting", message);

    public static Error Failed(string stage, string message) => Error.Failure($"{stage}.Failed", message);

    /// <summary>A dependency's error, kept with its type and code so callers can tell what failed.</summary>
    public static Error FromDependency(string stage, Error dependencyError, string message) =>
        Error.Custom((int)dependencyError.Type, $"{stage}.{dependencyError.Code}", message);
}
