using System.Text.Json;
using CalvoRia.SharedKernel.Configuration;
using Microsoft.Data.Sqlite;

namespace CalvoRia.WebApp.Services;

/// <summary>
/// Service interface for configuration audit operations.
/// </summary>
public interface IConfigurationAuditService
{
    /// <summary>
    /// Logs a configuration change to the audit table.
    /// </summary>
    Task LogChangeAsync(
        string configurationKey,
        ConfigurationAuditAction action,
        string oldValue,
        string newValue,
        string? notes = null);

    /// <summary>
    /// Retrieves audit logs with optional filtering and pagination.
    /// </summary>
    Task<List<ConfigurationAuditViewModel>> GetAuditLogsAsync(
        string? configurationKey = null,
        Guid? userId = null,
        ConfigurationAuditAction? action = null,
        DateTimeOffset? fromDate = null,
        DateTimeOffset? toDate = null,
        int limit = 100);

    /// <summary>
    /// Gets the audit history for a specific configuration key.
    /// </summary>
    Task<List<ConfigurationAuditViewModel>> GetAuditHistoryAsync(string configurationKey, int limit = 50);

    /// <summary>
    /// Exports audit logs to CSV format.
    /// </summary>
    Task<byte[]> ExportToCsvAsync(
        string? configurationKey = null,
        Guid? userId = null,
        ConfigurationAuditAction? action = null,
        DateTimeOffset? fromDate = null,
        DateTimeOffset? toDate = null);
}
