namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Configuration keys for workflow management.
/// </summary>
public static class WorkflowConfigurationKeys
{
    /// <summary>
    /// Configuration key for maximum workflow retry attempts.
    /// </summary>
    public const string MaxRetries = "Workflow:MaxRetries";
    
    /// <summary>
    /// Default maximum number of retry attempts.
    /// </summary>
    public const int DefaultMaxRetries = 5;
}
