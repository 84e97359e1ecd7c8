using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Fiscalization.Domain;

/// <summary>
/// Persistent audit history record for fiscal day workflow operations.
/// Records each operation (open, transaction submitted, close) and its outcome with detailed status tracking.
/// </summary>
public class FiscalDayWorkflowHistory : AuditableEntity
{
    /// <summary>
    /// Reference to the fiscal day workflow record this history belongs to.
    /// </summary>
    public Guid FiscalDayWorkflowId { get; set; }

    /// <summary>
    /// The type of operation performed (OpenFiscalDay, SubmitTransaction, CloseFiscalDay).
    /// </summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp when the operation occurred (Unix milliseconds).
    /// </summary>
    public long TimestampMs { get; set; }

    /// <summary>
    /// Domain representation of TimestampMs.
    /// </summary>
    [NotMapped]
    public DateTimeOffset Timestamp
    {
        // The stored value is Unix milliseconds, so any precision finer than a millisecond in the
        // assigned Timestamp is lost.
        get => TimestampMs.FromUnixTimeMilliseconds();
        set => TimestampMs = value.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Indicates whether this history record represents an error.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// Descriptive message about the operation outcome (success details or error description).
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// The workflow status before this operation was performed.
    /// </summary>
    public FiscalDayWorkflowStatus OldStatus { get; set; }

    /// <summary>
    /// The workflow status after this operation was performed.
    /// </summary>
    public FiscalDayWorkflowStatus NewStatus { get; set; }

    /// <summary>
    /// Navigation property to the parent fiscal day workflow.
    /// </summary>
    public FiscalDayWorkflow FiscalDayWorkflow { get; set; } = null!;
}
