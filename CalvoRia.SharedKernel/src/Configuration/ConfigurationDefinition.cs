using System.ComponentModel.DataAnnotations;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Master configuration definition table.
/// Defines what configuration settings are available, their types, validation rules, and defaults.
/// This table is populated at application startup and defines the complete configuration schema.
/// </summary>
public class ConfigurationDefinition
{
    /// <summary>
    /// Configuration key (unique identifier) - Primary key
    /// Examples: "Pagination:DefaultPageSize", "Security:MaxLoginAttempts"
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable description of what this setting controls
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Display name for UI (shorter than description)
    /// Examples: "Default Page Size", "Maximum Login Attempts"
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Data type of the configuration value
    /// </summary>
    public ConfigurationDataType DataType { get; set; } = ConfigurationDataType.String;

    /// <summary>
    /// Additional validation rules (JSON format)
    /// Examples:
    /// - Numbers: {"min": 1, "max": 1000, "step": 1}
    /// - Strings: {"minLength": 1, "maxLength": 255, "pattern": "^[a-zA-Z0-9]+$"}
    /// - Enums: ["option1", "option2", "option3"]
    /// </summary>
    public string? AllowedValues { get; set; }

    /// <summary>
    /// Indicates if this setting contains sensitive data (passwords, API keys, etc.)
    /// Used for audit logging and UI security
    /// </summary>
    public bool IsSecret { get; set; }

    /// <summary>
    /// Default value if not specified in settings table
    /// This value is used when settings are reset
    /// </summary>
    public string? DefaultValue { get; set; }

    /// <summary>
    /// Configuration category for organization (e.g., "Security", "UI", "Pagination")
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Subcategory for finer organization (e.g., "Session", "Login", "File Upload")
    /// </summary>
    public string? Subcategory { get; set; }

    /// <summary>
    /// Display order within category (lower numbers appear first)
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Indicates if this setting is required for system operation
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Indicates if changes to this setting require system restart
    /// </summary>
    public bool RequiresRestart { get; set; }

    /// <summary>
    /// Reason why restart is required (for transparency)
    /// </summary>
    public string? RestartReason { get; set; }

    /// <summary>
    /// Actual configuration setting value - navigation property
    /// </summary>
    public ConfigurationSetting? Setting { get; set; }
}
