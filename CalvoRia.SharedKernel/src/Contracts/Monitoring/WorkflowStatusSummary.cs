namespace CalvoRia.SharedKernel.Contracts.Monitoring;

/// <summary>
/// Generic summary of a workflow type's current state.
/// </summary>
public class WorkflowStatusSummary
{
    /// <summary>
    /// Type of workflow that produced this summary.
    /// </summary>
    public string WorkflowType { get; set; } = string.Empty;

    /// <summary>
    /// Count of entities per status.
    /// </summary>
    public Dictionary<string, int> StatusCounts { get; set; } = new();

    /// <summary>
    /// Total count across all statuses.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Count of entities in a failure state.
    /// </summary>
    public int FailedCount { get; set; }

    /// <summary>
    /// Count of entities that appear stuck.
    /// </summary>
    public int StuckCount { get; set; }

    /// <summary>
    /// Timestamp when this summary was created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
