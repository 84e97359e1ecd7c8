using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Repository for configuration management including definitions, settings, and audit logs.
/// </summary>
public interface IConfigurationRepository
{
    // ========================================
    // ConfigurationDefinition Methods
    // ========================================
    
    /// <summary>
    /// Gets all configuration definitions.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of all configuration definitions.</returns>
    Task<List<ConfigurationDefinition>> GetAllDefinitionsAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Gets configuration definitions by category.
    /// </summary>
    /// <param name="category">The category name.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of configuration definitions in the specified category.</returns>
    Task<List<ConfigurationDefinition>> GetDefinitionsByCategoryAsync(string category, CancellationToken ct = default);
    
    /// <summary>
    /// Gets a specific configuration definition by key.
    /// </summary>
    /// <param name="key">The configuration key.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The configuration definition or null if not found.</returns>
    Task<ConfigurationDefinition?> GetDefinitionAsync(string key, CancellationToken ct = default);
    
    /// <summary>
    /// Creates or updates a configuration definition.
    /// </summary>
    /// <param name="definition">The definition to upsert.</param>
    /// <param name="ct">Cancellation token.</param>
    Task UpsertDefinitionAsync(ConfigurationDefinition definition, CancellationToken ct = default);
    
    // ========================================
    // ConfigurationSetting Methods
    // ========================================
    
    /// <summary>
    /// Gets all configuration settings (excluding soft-deleted).
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of all configuration settings.</returns>
    Task<List<ConfigurationSetting>> GetAllSettingsAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Gets a specific configuration setting by key.
    /// </summary>
    /// <param name="key">The configuration key.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The configuration setting or null if not found.</returns>
    Task<ConfigurationSetting?> GetSettingAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// Creates or updates a configuration setting.
    /// </summary>
    /// <param name="setting">The setting to upsert.</param>
    /// <param name="ct">Cancellation token.</param>
    Task UpsertSettingAsync(ConfigurationSetting setting, CancellationToken ct = default);
    
    /// <summary>
    /// Soft deletes a configuration setting.
    /// </summary>
    /// <param name="key">The configuration key.</param>
    /// <param name="deletedBy">User ID performing the deletion.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SoftDeleteSettingAsync(string key, Guid deletedBy, CancellationToken ct = default);
    
    /// <summary>
    /// Gets all configuration settings with keys starting with the specified prefix.
    /// </summary>
    /// <param name="prefix">The key prefix to match.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of configuration settings matching the prefix.</returns>
    Task<List<ConfigurationSetting>> GetSettingsByPrefixAsync(string prefix, CancellationToken ct = default);

    /// <summary>
    /// Deletes all configuration definitions with keys starting with the specified prefix.
    /// Used when archiving an ERP provider.
    /// </summary>
    Task<int> DeleteDefinitionsByPrefixAsync(string prefix, CancellationToken ct = default);

    // ========================================
    // ConfigurationAuditLog Methods
    // ========================================
    
    /// <summary>
    /// Adds an audit log entry.
    /// </summary>
    /// <param name="log">The audit log entry to add.</param>
    /// <param name="ct">Cancellation token.</param>
    Task AddAuditLogAsync(ConfigurationAuditLog log, CancellationToken ct = default);
    
    /// <summary>
    /// Queries audit logs with optional filters.
    /// </summary>
    /// <param name="configurationKey">Optional configuration key filter.</param>
    /// <param name="userId">Optional user ID filter.</param>
    /// <param name="action">Optional action type filter.</param>
    /// <param name="fromTimestamp">Query start time (ms since epoch).</param>
    /// <param name="toTimestamp">Query end time (ms since epoch).</param>
    /// <param name="limit">Maximum number of results to return.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of audit log entries matching the filters.</returns>
    Task<List<ConfigurationAuditLog>> QueryAuditLogsAsync(
        string? configurationKey = null,
        Guid? userId = null,
        ConfigurationAuditAction? action = null,
        long? fromTimestamp = null,
        long? toTimestamp = null,
        int limit = 100,
        CancellationToken ct = default);
    
    /// <summary>
    /// Gets audit history for a specific configuration key.
    /// </summary>
    /// <param name="key">The configuration key.</param>
    /// <param name="limit">Maximum number of results to return.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of audit log entries for the key.</returns>
    Task<List<ConfigurationAuditLog>> GetAuditHistoryAsync(string key, int limit = 50, CancellationToken ct = default);

    // ========================================
    // Synchronous Query Methods (Bootstrap Only)
    // ========================================

    /// <summary>
    /// Synchronously reads all configuration values (excluding soft-deleted).
    /// WARNING: Only use during startup/bootstrap. All runtime code should use async methods.
    /// </summary>
    /// <returns>Dictionary of configuration key-value pairs.</returns>
    Dictionary<string, string> GetAllConfigurationValues();
}
