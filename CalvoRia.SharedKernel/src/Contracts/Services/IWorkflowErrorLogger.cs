namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// Service for logging workflow execution errors to the application event log.
/// </summary>
public interface IWorkflowErrorLogger
{
    /// <summary>
    /// Logs a workflow execution error.
    /// </summary>
    /// <param name="workflowId">The workflow ID.</param>
    /// <param name="workflowType">The workflow type.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="stackTrace">Optional stack trace.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task LogErrorAsync(
        Guid workflowId,
        string workflowType,
        string errorMessage,
        string? stackTrace = null,
        CancellationToken cancellationToken = default);
}
