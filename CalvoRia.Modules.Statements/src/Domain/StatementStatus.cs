namespace CalvoRia.Modules.Statements.Domain;

/// <summary>
/// Represents the lifecycle status of a statement through generation, distribution, and storage.
/// </summary>
public enum StatementWorkflowStatus
{
    /// <summary>
    /// Values start at 1 and failures sit from 10 up, leaving gaps for new statuses;
    /// ResetForRegeneration compares with less-than, so order matters.
    /// </summary>
    PendingGeneration = 1,
    Generated_ReadyForDistribution = 2,
    Distributing = 3,
    Completed = 4,
    PartiallyCompleted = 5,
    Skipped_NotApplicable = 6,
    Failed_Generation = 10,
    Failed_Distribution = 11,
    ManualReviewRequired = 20,

    // Backward-compatible aliases retained for older call sites.
    Generated_ReadyForUpload = Generated_ReadyForDistribution,
    Generated = Generated_ReadyForDistribution,
    /// <summary>
    /// Aliases share their targets' numeric values, so ToString and switch arms cannot tell an
    /// alias from its target.
    /// </summary>
    Failed_Upload = Failed_Distribution,
}

/// <summary>
/// Categories of statuses for filtering and aggregation.
/// </summary>
public enum StatementStatusCategory
{
    /// <summary>
    /// All is zero, so a default value of this enum means no filter.
    /// </summary>
    All = 0,
    Pending = 1,
    Completed = 2,
    Failed = 3,
    Partial = 4
}
