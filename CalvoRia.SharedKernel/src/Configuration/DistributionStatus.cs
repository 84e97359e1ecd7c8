namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Status of statement distribution tracking per channel.
/// </summary>
public enum DistributionStatus
{
    /// <summary>
    /// Distribution pending - not yet processed.
    /// </summary>
    Pending = 0,
    
    /// <summary>
    /// Distribution in progress.
    /// </summary>
    InProgress = 1,
    
    /// <summary>
    /// Distribution completed successfully.
    /// </summary>
    Completed = 2,
    
    /// <summary>
    /// Distribution failed.
    /// </summary>
    Failed = 3,
    
    /// <summary>
    /// Distribution skipped (e.g., channel disabled).
    /// </summary>
    Skipped = 4
}
