using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Actual configuration setting values.
/// References ConfigurationDefinition table and stores the current values.
/// </summary>
public class ConfigurationSetting : AuditableEntity<string>
{
    /// <summary>
    /// The actual configuration value as string
    /// Type conversion happens based on ConfigurationDefinition.DataType
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Reason for change (used in audit logs)
    /// </summary>
    public string? Description { get; set; }
}
