using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Statements.Domain;

/// <summary>
/// Workflow-level audit history for a statement run.
/// One row per workflow/job event.
/// Keep operational detail in logs; keep business state transitions here.
/// </summary>
public class StatementWorkflowHistory : BaseEntity
{
    /// <summary>
    /// Plain foreign key value; the entity carries no navigation to the workflow.
    /// </summary>
    public Guid StatementWorkflowId { get; set; }

    /// <summary>UTC milliseconds when the workflow event occurred</summary>
    public long TimestampMs { get; set; }
    /// <summary>
    /// Not mapped; filters and ordering must use TimestampMs.
    /// </summary>
    [NotMapped]
    public DateTimeOffset Timestamp
    {
        get => TimestampMs.FromUnixTimeMilliseconds();
        set => TimestampMs = value.ToUnixTimeMilliseconds();
    }
    public string JobName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsError { get; set; }

    // null on info/success entries; populated when state transition occurs
    public StatementWorkflowStatus? OldStatus { get; set; }
    /// <summary>
    /// Stays null with OldStatus on informational entries, so filter on NewStatus to get only
    /// transitions.
    /// </summary>
    public StatementWorkflowStatus? NewStatus { get; set; }
}
