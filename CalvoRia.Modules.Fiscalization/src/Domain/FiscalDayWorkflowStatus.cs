namespace CalvoRia.Modules.Fiscalization.Domain;

/// <summary>
/// Represents the lifecycle status of a fiscal day in the unified FDMS daily cycle.
/// Tracks opening, daily operations, and closure processing.
/// </summary>
public enum FiscalDayWorkflowStatus
{
    /// <summary>
    /// Fiscal day record has been created but opening has not yet been completed.
    /// </summary>
    PendingOpen = 0,

    /// <summary>
    /// Fiscal day has been successfully opened and is accepting transactions.
    /// </summary>
    Open = 1,

    /// <summary>
    /// Fiscal day is awaiting closure.
    /// </summary>
    PendingClose = 2,

    /// <summary>
    /// Fiscal day has been successfully closed with finalized counters.
    /// Terminal state - no further transactions accepted.
    /// </summary>
    Closed = 3,

    /// <summary>
    /// Fiscal day opening operation failed due to error or timeout.
    /// Can be retried to transition back to PendingOpen.
    /// </summary>
    FailedOpen = 4,

    /// <summary>
    /// Fiscal day closure operation failed due to network, device, or consistency error.
    /// Can be retried to transition back to PendingClose.
    /// </summary>
    FailedClose = 5,

    /// <summary>
    /// Workflow has failed repeatedly and requires human intervention.
    /// Cannot be automatically retried—requires manual review and explicit retry trigger.
    /// </summary>
    ManualReviewRequired = 6
}
