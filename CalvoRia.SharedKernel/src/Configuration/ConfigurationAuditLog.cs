using System;
using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Audit log entry for all configuration changes.
/// </summary>
public class ConfigurationAuditLog : BaseEntity<Guid>
{
    /// <summary>
    /// Configuration key that was modified
    /// </summary>
    public string ConfigurationKey { get; set; } = string.Empty;

    /// <summary>
    /// Action performed (Created, Updated, Deleted)
    /// </summary>
    public ConfigurationAuditAction Action { get; set; }

    /// <summary>
    /// Previous value (null for Created actions)
    /// </summary>
    public string? OldValue { get; set; }

    /// <summary>
    /// New value (null for Deleted actions)
    /// </summary>
    public string? NewValue { get; set; }

    /// <summary>
    /// ID of the user who made the change
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Username of the user who made the change (denormalized for performance)
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Unix timestamp when the change was made
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// IP address of the user who made the change
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// Optional notes or comments about the change
    /// </summary>
    public string? Notes { get; set; }
}
