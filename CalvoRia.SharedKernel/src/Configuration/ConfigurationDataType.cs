namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Supported configuration data types for validation and UI rendering.
/// </summary>
public enum ConfigurationDataType
{
    /// <summary>
    /// String value type.
    /// </summary>
    String = 1,
    
    /// <summary>
    /// Integer value type.
    /// </summary>
    Int = 2,
    
    /// <summary>
    /// Boolean value type (true/false).
    /// </summary>
    Bool = 3,
    
    /// <summary>
    /// Enumeration value with restricted set of allowed values.
    /// </summary>
    Enum = 4,
    
    /// <summary>
    /// Cron expression for scheduled jobs.
    /// </summary>
    Cron = 5,
    
    /// <summary>
    /// URL value.
    /// </summary>
    Url = 6,
    
    /// <summary>
    /// Email address value.
    /// </summary>
    Email = 7,
    
    /// <summary>
    /// Connection string value.
    /// </summary>
    ConnectionString = 8,
    
    /// <summary>
    /// Cron schedule expression with UI builder support.
    /// </summary>
    CronSchedule = 9
}
