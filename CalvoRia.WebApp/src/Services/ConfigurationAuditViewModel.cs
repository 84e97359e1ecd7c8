using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.WebApp.Services;

/// <summary>One recorded change of a configuration value, as the audit views list it.</summary>
public sealed record ConfigurationAuditViewModel(
    Guid Id,
    string ConfigurationKey,
    ConfigurationAuditAction Action,
    string OldValue,
    string NewValue,
    Guid? UserId,
    DateTimeOffset Timestamp,
    string? Notes);
