namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Read/write store for the data directory's config.json; sensitive values are written DPAPI-protected.
/// </summary>
public interface IJsonConfigService
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, string value, bool sensitive = false, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, string?>> GetAllRawAsync(CancellationToken cancellationToken = default);
}
