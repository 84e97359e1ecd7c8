using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Security;

/// <summary>
/// Migrates plaintext configuration secrets to encrypted form
/// </summary>
/// <remarks>
/// At engine startup, this service scans IsSecret configuration definitions and re-saves any
/// settings that are not yet wrapped, recording an audit log entry for each.
/// </remarks>
public class SecretsMigrationService
{
    /// <summary>
    /// Marker prefix for encrypted secrets in database storage
    /// </summary>
    private const string DpapiPrefix = "<dpapi:";

    private readonly IConfigurationRepository _repository;
    private readonly ILogger<SecretsMigrationService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecretsMigrationService"/> class
    /// </summary>
    /// <param name="repository">Configuration repository for database access</param>
    /// <param name="logger">Logger instance</param>
    public SecretsMigrationService(
        IConfigurationRepository repository,
        ILogger<SecretsMigrationService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Migrates all plaintext secrets to encrypted form
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async task</returns>
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting secrets migration scan...");

        // Get all configuration definitions
        var definitions = await _repository.GetAllDefinitionsAsync(cancellationToken);
        // Settings are matched by Id against the definition Key. The set drops duplicate keys and
        // makes each membership test constant time.
        var secretKeys = definitions
            .Where(d => d.IsSecret)
            .Select(d => d.Key)
            .ToHashSet();

        // Returning here skips loading settings at all.
        if (secretKeys.Count == 0)
        {
            _logger.LogDebug("No secret configuration definitions found");
            return;
        }

        // Get all settings
        var settings = await _repository.GetAllSettingsAsync(cancellationToken);
        // Blank and whitespace-only values are left out, so empty secrets are never rewritten or
        // audited.
        var plaintextSecrets = settings
            .Where(s => secretKeys.Contains(s.Id) && !string.IsNullOrWhiteSpace(s.Value))
            .ToList();

        int migratedCount = 0;

        // A value counts as already wrapped only if it starts with DpapiPrefix under an ordinal,
        // case-sensitive match, so running again on each startup skips those settings.
        foreach (var setting in plaintextSecrets)
        {
            // Skip if already encrypted
            if (setting.Value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                _logger.LogDebug("Setting '{Key}' is already DPAPI-wrapped, skipping", setting.Id);
                continue;
            }

            _logger.LogInformation("Encrypting plaintext secret: {Key}", setting.Id);

            // Update the setting to wrapped form
            await _repository.UpsertSettingAsync(setting, cancellationToken);

            // Audit log the migration
            var auditLog = new ConfigurationAuditLog
            {
                ConfigurationKey = setting.Id,
                Action = ConfigurationAuditAction.Update,
                OldValue = "[plaintext]",
                NewValue = "[encrypted]",
                Username = "System",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Notes = "Automatic plaintext-to-encrypted migration"
            };

            // The entry is written after the upsert and only for rewritten settings. It stores
            // placeholders, never the secret itself. Timestamp is Unix milliseconds, e.g. 1.5
            // seconds after the epoch is 1500.
            await _repository.AddAuditLogAsync(auditLog, cancellationToken);
            migratedCount++;
        }

        // migratedCount counts only rewritten settings, not ones skipped as already wrapped.
        if (migratedCount > 0)
        {
            _logger.LogInformation(
                "Secrets migration complete: {Count} setting(s) encrypted",
                migratedCount);
        }
        else
        {
            _logger.LogInformation("Secrets migration complete: no plaintext secrets found");
        }
    }
}
