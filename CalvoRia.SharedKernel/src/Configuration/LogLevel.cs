namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Log severity levels in order of increasing impact.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Detailed information for diagnosing issues.
    /// </summary>
    Debug = 0,
    
    /// <summary>
    /// General informational messages.
    /// </summary>
    Information = 1,
    
    /// <summary>
    /// Warning messages indicating potential issues.
    /// </summary>
    Warning = 2,
    
    /// <summary>
    /// Error messages indicating failures.
    /// </summary>
    Error = 3,
    
    /// <summary>
    /// Critical system failures requiring immediate attention.
    /// </summary>
    Critical = 4
}
