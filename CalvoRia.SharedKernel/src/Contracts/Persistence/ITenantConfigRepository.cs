using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Persistence;

/// <summary>
/// Repository for per-tenant deployment configuration.
/// Key: TenantId (GroupId) — provisioned at install, read once at startup.
/// </summary>
public interface ITenantConfigRepository
{
    /// <summary>
    /// Creates or updates the tenant's config row.
    /// </summary>
    Task UpsertAsync(
        TenantConfig config,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the tenant's config row, or null if not provisioned.
    /// </summary>
    Task<TenantConfig?> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous cached read of the tenant's ShortCode. Returns null when not yet loaded.
    /// </summary>
    string? GetCachedShortCode();
}
