namespace CalvoRia.SharedKernel.Contracts.Monitoring;

/// <summary>
/// Per-workflow-type summaries for the monitor. Implement once per type;
/// the generic runs rows, the payment type adds the distribution panel.
/// </summary>
public interface IWorkflowSummaryProvider
{
    /// <summary>
    /// Names the workflow type this summary covers. Implement one provider per type.
    /// </summary>
    string WorkflowType { get; }
    string DisplayName { get; }
    Task<WorkflowStatusSummary> GetAsync(CancellationToken cancellationToken = default);
}
