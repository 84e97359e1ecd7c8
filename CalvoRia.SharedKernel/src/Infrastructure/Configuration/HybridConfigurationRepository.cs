using System.Text.Json;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Hybrid implementation of configuration persistence. This component integrates:
/// 1. In-memory configuration definitions store — catalog of all known configuration entries
/// 2. File-based configuration value store (IJsonConfigService via the bridge) — actual durable
///    key-value pairs stored in a Local-Sync-bridge JSON file
/// 3. SQLite history/audit log (via IDbContextFactory&lt;ConfigurationAuditDbContext&gt;) — immutable
///    change log for every config selection
///
/// This bridges the new unified configuration architecture with the legacy JSON file storage,
/// so the existing SetupCli/ProvisioningService flow participates in the audit trail.
///
/// Note: Uses <see cref="IDbContextFactory{ConfigurationAuditDbContext}"/> for audit access so no
/// long-lived DbContext is captured by singleton or scoped service lifetimes.
/// </summary>
public class HybridConfigurationRepository : IConfigurationRepository
{
    // ── In-memory definition store ──────────────────────────────────────
    private readonly InMemoryConfigurationDefinitionStore _definitionStore;

    // ── File-based value store (bridge) ────────────────────────────────
    private readonly IJsonConfigService _configService;

    // ── SQLite audit log via factory (avoids long-lived DbContext capture) ──
    private readonly IDbContextFactory<ConfigurationAuditDbContext> _auditFactory;

    private readonly ILogger<HybridConfigurationRepository> _logger;

    // Prefix for configuration keys stored in the
    // JSON file, so that we can distinguish between
    // keys from the configuration repository and other
    // configuration sources when reading/writing the file.
    private const string SettingsPrefix = "ConfigSettings:";
    /// <summary>
    /// Only the presence of a key under this prefix counts: any marker hides the setting in every
    /// read path, whatever value it holds.
    /// </summary>
    private const string TombstonePrefix = "ConfigSettingsDeleted:";

    public HybridConfigurationRepository(
        InMemoryConfigurationDefinitionStore definitionStore,
        IJsonConfigService configService,
        IDbContextFactory<ConfigurationAuditDbContext> auditFactory,
        ILogger<HybridConfigurationRepository> logger)
    {
        _definitionStore = definitionStore;
        _configService = configService;
        _auditFactory = auditFactory;
        _logger = logger;
    }

    // ── Definitions ─────────────────────────────────────────────────────

    public Task<List<ConfigurationDefinition>> GetAllDefinitionsAsync(CancellationToken ct = default)
    {
        return Task.FromResult(_definitionStore.GetAll().ToList());
    }

    public Task<List<ConfigurationDefinition>> GetDefinitionsByCategoryAsync(
        string category, CancellationToken ct = default)
    {
        return Task.FromResult(_definitionStore.GetByCategory(category).ToList());
    }

    public Task<ConfigurationDefinition?> GetDefinitionAsync(string key, CancellationToken ct = default)
    {
        return Task.FromResult<ConfigurationDefinition?>(_definitionStore.Get(key));
    }

    public Task UpsertDefinitionAsync(ConfigurationDefinition definition, CancellationToken ct = default)
    {
        _definitionStore.Upsert(definition);
        return Task.CompletedTask;
    }

    public Task<int> DeleteDefinitionsByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        return Task.FromResult(_definitionStore.DeleteByPrefix(prefix));
    }

    // ── Settings ────────────────────────────────────────────────────────

    public async Task<List<ConfigurationSetting>> GetAllSettingsAsync(CancellationToken ct = default)
    {
        var raw = await _configService.GetAllRawAsync(ct);
        var active = GetActiveSettings(raw);

        return active.Select(kvp => new ConfigurationSetting
        {
            Id = kvp.Key,
            Value = kvp.Value ?? string.Empty,
        }).ToList();
    }

    /// <summary>
    /// Delegates to <see cref="IJsonConfigService"/>, with a fallback to the legacy
    /// <c>ConfigSettings:</c>-prefixed key so older installs remain readable.
    /// A surviving tombstone still suppresses the value.
    /// </summary>
    public async Task<ConfigurationSetting?> GetSettingAsync(string key, CancellationToken ct = default)
    {
        // If a tombstone exists for this key, the setting is soft-deleted — return non-existent.
        var tombstone = await _configService.GetAsync(TombstonePrefix + key, ct);
        // The tombstone is checked first, so it hides the setting even when a value still exists
        // under either key scheme.
        if (tombstone != null) return null;

        var value = await _configService.GetAsync(key, ct);

        // The legacy prefixed key is read only when the unprefixed key is absent, so the current
        // writer always wins.
        if (value == null)
            value = await _configService.GetAsync(SettingsPrefix + key, ct);

        if (value == null) return null;

        var setting = new ConfigurationSetting
        {
            Id = key,
            Value = value,  // already decrypted by IJsonConfigService
        };

        // Audit log access via factory — each call creates its own scoped context.
        await using var db = await _auditFactory.CreateDbContextAsync(ct);
        // The newest audit entry for this exact key supplies LastModifiedTimestamp. With no audit
        // row (for example after a failed audit write), the property keeps its default.
        var lastModified = await db.ConfigurationAuditLogs
            .Where(a => a.ConfigurationKey == key)
            .OrderByDescending(a => a.Timestamp)
            .Select(a => (long?)a.Timestamp)
            .FirstOrDefaultAsync(ct);

        if (lastModified.HasValue)
            setting.LastModifiedTimestamp = lastModified.Value;

        return setting;
    }

    /// <summary>
    /// Upserts a configuration setting by writing to the file-based
    /// value store (IJsonConfigService) and appending an immutable SQLite audit entry.
    ///
    /// Secret values are protected by the file store before persistence.
    /// Reads via <see cref="GetSettingAsync"/> decrypt transparently.
    ///
    /// All internal service calls receive an explicit <see cref="CancellationToken"/> so that
    /// the caller's token can propagate through the full call stack.
    /// </summary>
    public async Task UpsertSettingAsync(ConfigurationSetting setting, CancellationToken ct = default)
    {
        var existingValue = await _configService.GetAsync(setting.Id, ct);

        if (existingValue == null)
            existingValue = await _configService.GetAsync(SettingsPrefix + setting.Id, ct);

        // Capture tombstone state — must run BEFORE cleanup so we know whether this is a
        // resurrect-via-tombstone vs. a true create.
        var hadTombstone = (await _configService.GetAsync(TombstonePrefix + setting.Id, ct)) != null;
        // Re-adding a soft-deleted key is logged as Create even if a stale value survived under
        // one of the schemes.
        var isCreate = (existingValue == null) || hadTombstone;

        // Remove existing tombstone and the legacy-prefixed value before writing.
        // Without tombstone cleanup, every subsequent read of this key would still see the
        // deleted marker.
        await _configService.DeleteAsync(TombstonePrefix + setting.Id, ct);
        // After this the only copy is the unprefixed one, so a later removal of that key cannot
        // bring back an older legacy value through the read fallback.
        await _configService.DeleteAsync(SettingsPrefix + setting.Id, ct);

        // Look up the definition's IsSecret flag so the file store protects the value at rest.
        var isSecret = _definitionStore.Get(setting.Id)?.IsSecret ?? false;

        // Write to file (primary durable store). The file store encrypts secrets transparently.
        await _configService.SetAsync(setting.Id, setting.Value, isSecret, ct);

        // AUDIT: immutable record of the change via EF Core using the factory pattern.
        // A failure here is logged and does not undo the file write.
        try
        {
            // The context is created inside the try, so a failure to open the audit database is
            // also only logged.
            await using var db = await _auditFactory.CreateDbContextAsync(ct);
            db.ConfigurationAuditLogs.Add(new ConfigurationAuditLog
            {
                Id = Guid.CreateVersion7(),
                ConfigurationKey = setting.Id,
                Action = isCreate ? ConfigurationAuditAction.Create : ConfigurationAuditAction.Update,
                OldValue = isSecret ? (existingValue == null ? null : "[redacted]") : existingValue,
                NewValue = isSecret ? "[redacted]" : setting.Value,
                Username = "System",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Notes = "UpsertSettingAsync (non-UI write path)",
            });
            // Cancellation at this point is caught by the handler below too, so the method returns
            // normally with the value written but not audited.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "UpsertSettingAsync wrote {Key} but failed to stamp ConfigurationAuditLog; " +
                "SecretAgeHealthCheck may report stale data.",
                setting.Id);
        }
    }

    /// <summary>
    /// No audit entry is written here. The deleting user id is kept only as the tombstone's value,
    /// which no read path here inspects.
    /// </summary>
    public async Task SoftDeleteSettingAsync(string key, Guid deletedBy, CancellationToken ct = default)
    {
        // Remove the value from both primary (unprefixed) and legacy records.
        await _configService.DeleteAsync(key, ct);
        await _configService.DeleteAsync(SettingsPrefix + key, ct);

        // Write tombstone marker.
        await _configService.SetAsync(TombstonePrefix + key, deletedBy.ToString(), false, ct);
    }

    public async Task<List<ConfigurationSetting>> GetSettingsByPrefixAsync(
        string prefix, CancellationToken ct = default)
    {
        var all = await GetAllSettingsAsync(ct);
        // The prefix is matched against logical keys after legacy-prefix stripping and tombstone
        // filtering, ignoring case.
        return all.Where(s => s.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    // ── Audit log ───────────────────────────────────────────────────────

    public async Task AddAuditLogAsync(ConfigurationAuditLog log, CancellationToken ct = default)
    {
        // Caller-supplied ids are kept. Only Guid.Empty is replaced, with a time-ordered version 7
        // id.
        if (log.Id == Guid.Empty)
            log.Id = Guid.CreateVersion7();

        // Audit log access via factory — each call creates its own scoped context.
        await using var db = await _auditFactory.CreateDbContextAsync(ct);
        db.ConfigurationAuditLogs.Add(log);
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<ConfigurationAuditLog>> QueryAuditLogsAsync(
        string? configurationKey = null,
        Guid? userId = null,
        ConfigurationAuditAction? action = null,
        long? fromTimestamp = null,
        long? toTimestamp = null,
        int limit = 100,
        CancellationToken ct = default)
    {
        // Audit log access via factory — each call creates its own scoped context.
        await using var db = await _auditFactory.CreateDbContextAsync(ct);
        var query = db.ConfigurationAuditLogs.AsQueryable();

        // This is a substring match, unlike the exact match in GetAuditHistoryAsync. A null, empty
        // or whitespace key applies no key filter.
        if (!string.IsNullOrWhiteSpace(configurationKey))
            query = query.Where(a => a.ConfigurationKey.Contains(configurationKey));
        if (userId.HasValue)
            query = query.Where(a => a.UserId == userId.Value);
        if (action.HasValue)
            query = query.Where(a => a.Action == action.Value);
        if (fromTimestamp.HasValue)
            query = query.Where(a => a.Timestamp >= fromTimestamp.Value);
        if (toTimestamp.HasValue)
            query = query.Where(a => a.Timestamp <= toTimestamp.Value);

        // Ordering comes before Take, so the newest entries up to limit are returned. A limit of 0
        // yields an empty list.
        return await query.OrderByDescending(a => a.Timestamp).Take(limit).ToListAsync(ct);
    }

    public async Task<List<ConfigurationAuditLog>> GetAuditHistoryAsync(
        string key, int limit = 50, CancellationToken ct = default)
    {
        // Audit log access via factory — each call creates its own scoped context.
        await using var db = await _auditFactory.CreateDbContextAsync(ct);
        return await db.ConfigurationAuditLogs
            .Where(a => a.ConfigurationKey == key)
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Bulk retrieves all raw configuration values for the legacy API surface.
    /// Returns a flat dictionary suitable for IConfiguration.AddInMemoryCollection().
    ///
    /// Encrypted secrets are decrypted transparently by the file-backed store; plaintext
    /// values pass through unchanged. Tombstones filter soft-deleted entries.
    /// </summary>
    public Dictionary<string, string> GetAllConfigurationValues()
    {
        // Blocks until the file read finishes. No token is passed, so this call cannot be
        // cancelled.
        var raw = _configService.GetAllRawAsync().GetAwaiter().GetResult();
        var active = GetActiveSettings(raw);

        // Merge active settings with definition defaults. A definition's DefaultValue must
        // apply when nothing is stored, so runtime config consumers see definition-only defaults.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in _definitionStore.GetAll())
        {
            string? effectiveValue = null;
            // A stored value wins even when it is an empty string. A null or empty DefaultValue
            // counts as no default, and the key is then left out.
            if (active.TryGetValue(definition.Key, out var storedValue))
                effectiveValue = storedValue;
            else if (!string.IsNullOrEmpty(definition.DefaultValue))
                effectiveValue = definition.DefaultValue;

            if (effectiveValue != null)
                merged[definition.Key] = effectiveValue;
        }

        // Keys in the file with no known definition are still included (forward-compat).
        foreach (var (key, value) in active)
        {
            // merged ignores case, so a file key that differs from a definition key only in case
            // is not added twice.
            if (!merged.ContainsKey(key))
                merged[key] = value;
        }

        return merged;
    }

    // ── Active settings resolution ──────────────────────────────────────
    // Values may be stored under TWO key schemes depending on which path wrote them:
    //   • Unprefixed (e.g. "TelvonexSettings:Id")    — the current write path.
    //   • Prefixed   (e.g. "ConfigSettings:TelvonexSettings:Id") — the legacy write path.
    //
    // This method reads BOTH schemes and merges them, preferring unprefixed (current writer)
    // but falling back to prefixed (legacy) for keys that haven't been touched yet.

    private static Dictionary<string, string> GetActiveSettings(
        IReadOnlyDictionary<string, string> all)
    {
        // Pass 1: collect tombstoned keys.
        var tombstones = all.Keys
            .Where(k => k.StartsWith(TombstonePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Substring(TombstonePrefix.Length))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keys differ here only by more than case. If the file holds "A" and "a", the one
        // enumerated last wins.
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Pass 2: unprefixed scheme is the primary (current writer). Skip tombstoned keys,
        // tombstone markers themselves and legacy-prefixed entries.
        foreach (var kvp in all)
        {
            if (kvp.Key.StartsWith(TombstonePrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (kvp.Key.StartsWith(SettingsPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            // One tombstone suppresses the key in both schemes: here for unprefixed values and in
            // pass 3 for legacy ones.
            if (tombstones.Contains(kvp.Key)) continue;
            results[kvp.Key] = kvp.Value;
        }

        // Pass 3: legacy "ConfigSettings:" prefix scheme. Only fill in keys not already
        // populated from the unprefixed scheme so we don't overwrite fresh values.
        foreach (var kvp in all)
        {
            if (!kvp.Key.StartsWith(SettingsPrefix, StringComparison.OrdinalIgnoreCase)) continue;

            // For example, "ConfigSettings:TelvonexSettings:Id" becomes "TelvonexSettings:Id".
            var key = kvp.Key.Substring(SettingsPrefix.Length);
            if (tombstones.Contains(key)) continue;
            if (results.ContainsKey(key)) continue; // unprefixed wins

            results[key] = kvp.Value;
        }

        return results;
    }
}
