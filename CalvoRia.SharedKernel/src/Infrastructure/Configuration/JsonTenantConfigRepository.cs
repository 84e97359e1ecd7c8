/*
 * Stores the whole TenantConfig as one JSON string under a single key through IJsonConfigService,
 * using the web serializer defaults. ShortCode is cached in memory: it is set after each
 * successful upsert and by a warm-up read that the constructor starts without awaiting.
 * GetCachedShortCode can therefore return null until that warm-up finishes, or when no config is
 * stored.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Tenant config repository backed by config.json.
/// The full <see cref="TenantConfig"/> will be serialized as a single JSON blob
/// stored under the colon-separated key <c>TenantConfig:__data</c>.
/// </summary>
public class JsonTenantConfigRepository : ITenantConfigRepository
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// JsonConfigService splits on the colon, so the data lands in a nested "__data" property under
    /// a "TenantConfig" object.
    /// </summary>
    private const string DataKey = "TenantConfig:__data";
    private readonly IJsonConfigService _jsonConfigService;
    private readonly ILogger<JsonTenantConfigRepository> _logger;
    private volatile string? _cachedShortCode;

    public JsonTenantConfigRepository(
        IJsonConfigService jsonConfigService,
        ILogger<JsonTenantConfigRepository> logger)
    {
        _jsonConfigService = jsonConfigService;
        _logger = logger;
        // Discarding the task is allowed here because WarmCacheAsync catches and logs its own
        // exceptions.
        _ = WarmCacheAsync();
    }

    /// <inheritdoc />
    public async Task UpsertAsync(TenantConfig config, CancellationToken ct = default)
    {
        try
        {
            var json = JsonSerializer.Serialize(config, SerializerOptions);
            // Written without the sensitive flag, so the blob is stored as plain JSON.
            await _jsonConfigService.SetAsync(DataKey, json, cancellationToken: ct);
            // The cache changes only after the write has succeeded. If SetAsync throws, the old
            // ShortCode remains.
            _cachedShortCode = config.ShortCode;
            _logger.LogDebug(
                "Tenant config upserted. ShortCode: {ShortCode}",
                config.ShortCode);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to upsert tenant config");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<TenantConfig?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            var json = await _jsonConfigService.GetAsync(DataKey, ct);
            // A missing key returns null here, and so does a blank stored value, rather than being
            // passed to the deserializer.
            if(string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            return JsonSerializer.Deserialize<TenantConfig>(json, SerializerOptions);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to get tenant config");
            throw;
        }
    }

    /// <inheritdoc />
    public string? GetCachedShortCode()
    {
        return _cachedShortCode;
    }

    private async Task WarmCacheAsync()
    {
        try
        {
            var config = await GetAsync();
            // A missing config leaves any ShortCode already cached untouched.
            if(config is not null)
            {
                _cachedShortCode = config.ShortCode;
            }
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to warm up tenant config cache from config.json");
        }
    }
}
