namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Type of action recorded in the configuration audit log.
/// </summary>
public enum ConfigurationAuditAction
{
    /// <summary>
    /// Configuration setting was created.
    /// </summary>
    Create = 1,
    
    /// <summary>
    /// Configuration setting was updated.
    /// </summary>
    Update = 2,
    
    /// <summary>
    /// Configuration setting was deleted.
    /// </summary>
    Delete = 3,
    
    /// <summary>
    /// Configuration setting was viewed.
    /// </summary>
    View = 4,
    
    /// <summary>
    /// Secret configuration setting value was revealed.
    /// </summary>
    RevealSecret = 5
}
