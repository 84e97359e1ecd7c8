using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Read/write key-value store backed by a JSON file on disk.
/// Keys use colon-separated paths for nested objects (e.g. <c>sync:clientKey</c>).
/// Sensitive values are encrypted with Windows DPAPI (<c>DataProtectionScope.LocalMachine</c>)
/// so that child services running under a different user identity can still read them.
/// Thread-safe via a <see cref="SemaphoreSlim"/>.
/// </summary>
public class JsonConfigService : IJsonConfigService
{
    /// <summary>
    /// One permit, so each read-modify-write by SetAsync or DeleteAsync finishes before the next
    /// one starts.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly string _filePath;
    private readonly ILogger<JsonConfigService> _logger;

    private static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true,
    };

    // DPAPI blob prefix — distinguishes encrypted values from plain values
    private const string DpapiPrefix = "<dpapi:";
    private const string DpapiSuffix = ">";

    public JsonConfigService(string filePath, ILogger<JsonConfigService> logger)
    {
        _filePath = filePath;
        _logger = logger;
        _semaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Reads without taking the semaphore. Returns null when any segment is missing or the path
    /// runs through a non-object value.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        JsonObject root = await ReadRootAsync(cancellationToken);
        string[] parts = key.Split(':');
        // Sensitive values come back plain, as HybridConfigurationRepository and the CLI expect.
        return JsonDpapiConfigurationProvider.TryDecryptDpapi(GetNested(root, parts));
    }

    public async Task SetAsync(string key, string value, bool sensitive = false, CancellationToken cancellationToken = default)
    {
        // Encrypting before WaitAsync keeps the DPAPI call outside the serialised section.
        string? storedValue = sensitive ? Encrypt(value) : value;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            JsonObject root = await ReadRootForWriteAsync(cancellationToken);
            string[] parts = key.Split(':');
            // Any non-object value found along the path is replaced by a new object. For example,
            // setting "a:b" when "a" holds a string discards that string.
            SetNested(root, parts, storedValue);
            await WriteRootAsync(root, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            JsonObject root = await ReadRootForWriteAsync(cancellationToken);
            string[] parts = key.Split(':');
            DeleteNested(root, parts);
            await WriteRootAsync(root, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Keys compare case-insensitively, so JSON keys differing only in case collapse into the one
    /// visited last. Encrypted values come back as stored, markers included.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string?>> GetAllRawAsync(CancellationToken cancellationToken = default)
    {
        JsonObject root = await ReadRootAsync(cancellationToken);
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        FlattenNode(root, string.Empty, result);
        return result;
    }

    // -------------------------------------------------------------------------
    // File I/O
    // -------------------------------------------------------------------------

    /// <summary>
    /// Like ReadRootForWriteAsync, but a read or parse error is logged and reads as an empty object.
    /// </summary>
    private async Task<JsonObject> ReadRootAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await ReadRootForWriteAsync(cancellationToken);
        }
        catch(Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read config.json, starting with empty config");
            return new JsonObject();
        }
    }

    /// <summary>
    /// A read or parse error propagates, so a write never replaces a file it could not read.
    /// </summary>
    private async Task<JsonObject> ReadRootForWriteAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty object. The file only appears on the first write.
        if (!File.Exists(_filePath))
        {
            return new JsonObject();
        }

        string json = await File.ReadAllTextAsync(_filePath, cancellationToken);
        // A top-level array or scalar makes AsObject throw. A literal null document falls back to
        // an empty object.
        return JsonNode.Parse(json)?.AsObject() ?? new JsonObject();
    }

    private async Task WriteRootAsync(JsonObject root, CancellationToken cancellationToken)
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if(dir != null)
        {
            // GetDirectoryName returns null for a root path, so there is no folder to create in
            // that case.
            Directory.CreateDirectory(dir);
        }

        string json = root.ToJsonString(PrettyJson);
        await File.WriteAllTextAsync(_filePath, json, cancellationToken);
    }

    // -------------------------------------------------------------------------
    // Nested key helpers (colon-separated)
    // -------------------------------------------------------------------------

    private static string? GetNested(JsonObject root, string[] parts)
    {
        JsonNode? node = root;
        foreach(string part in parts)
        {
            if(node is not JsonObject obj || !obj.TryGetPropertyValue(part, out node))
            {
                return null;
            }
        }

        // A JSON null under the key returns null, the same as a missing key.
        return node is JsonValue val && val.TryGetValue<string>(out var s) ? s : node?.ToJsonString();
    }

    private static void SetNested(JsonObject root, string[] parts, string? value)
    {
        JsonObject current = root;
        for(int i = 0; i < parts.Length - 1; i++)
        {
            string part = parts[i];
            if(!current.TryGetPropertyValue(part, out JsonNode? child) || child is not JsonObject childObj)
            {
                childObj = new JsonObject();
                current[part] = childObj;
            }
            current = childObj;
        }

        current[parts[^1]] = JsonValue.Create(value);
    }

    private static void DeleteNested(JsonObject root, string[] parts)
    {
        JsonObject current = root;
        for(int i = 0; i < parts.Length - 1; i++)
        {
            if(!current.TryGetPropertyValue(parts[i], out JsonNode? child) || child is not JsonObject childObj)
            {
                // A missing intermediate object means there is nothing to remove. The caller still
                // rewrites the file.
                return;
            }
            current = childObj;
        }
        current.Remove(parts[^1]);
    }

    private static void FlattenNode(JsonNode? node, string prefix, Dictionary<string, string?> result)
    {
        if(node is JsonObject obj)
        {
            foreach(KeyValuePair<string, JsonNode?> property in obj)
            {
                string childKey = string.IsNullOrEmpty(prefix) ? property.Key : $"{prefix}:{property.Key}";
                FlattenNode(property.Value, childKey, result);
            }
            return;
        }

        if(node is JsonValue val)
        {
            // Numbers and booleans come back as their JSON text, e.g. 30 becomes "30" and true
            // becomes "true".
            result[prefix] = val.TryGetValue<string>(out var s) ? s : val.ToJsonString();
        }
    }

    // -------------------------------------------------------------------------
    // DPAPI encryption (local-machine scope — readable by any account on this machine)
    // -------------------------------------------------------------------------

    private static string Encrypt(string plainText)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        byte[] encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.LocalMachine);
        // Stored as "<dpapi:" + base64 + ">" so readers can tell ciphertext from plain text.
        // JsonDpapiConfigurationProvider looks for the same markers.
        return DpapiPrefix + Convert.ToBase64String(encryptedBytes) + DpapiSuffix;
    }
}
