/*
 * Loads a JSON file into the flat colon-keyed dictionary that configuration reads, turning each
 * DPAPI-wrapped string back into plain text. Load fills Data first and then, when polling is
 * enabled, starts a file watcher and a timer, and both call Reload. Reload reads the file again
 * and swaps in the new dictionary only when its contents differ, so listeners are told only about
 * real edits. TryDecryptDpapi is internal static so that JsonConfigService.GetAsync can use the
 * same unwrapping.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Reads configuration from a JSON file and transparently decrypts DPAPI-encrypted values.
/// Values wrapped as <c>&lt;dpapi:base64&gt;</c> will be decrypted using
/// <see cref="DataProtectionScope.LocalMachine"/>. Plain values pass through as-is.
/// Also supports polling-based file change detection to pick up admin edits.
/// </summary>
public class JsonDpapiConfigurationProvider : ConfigurationProvider, IDisposable
{
    private const string DpapiPrefix = "<dpapi:";
    private const string DpapiSuffix = ">";
    private readonly JsonDpapiConfigurationSource _source;
    /// <summary>
    /// Serializes ReadFile calls, since watcher events and timer callbacks can run on different
    /// threads at once.
    /// </summary>
    private readonly object _lock = new();
    private FileSystemWatcher? _watcher;
    private Timer? _pollingTimer;
    private bool _disposed;

    public JsonDpapiConfigurationProvider(JsonDpapiConfigurationSource source)
    {
        _source = source;
    }

    public override void Load()
    {
        // Data is set before watching begins, so the first Reload compares against the loaded
        // values.
        Data = ReadFile();
        StartWatching();
    }

    private void Reload()
    {
        Dictionary<string, string?> newData;
        lock(_lock)
        {
            newData = ReadFile();
        }

        // Example: a=1,b=2 becoming a=1,b=3 keeps the count at 2, but b differs, so Data is
        // replaced and OnReload fires. An unchanged file fires nothing.
        if(newData.Count != Data.Count || newData.Any(kvp => !Data.TryGetValue(kvp.Key, out var current) || current != kvp.Value))
        {
            Data = newData;
            OnReload();
        }
    }

    private Dictionary<string, string?> ReadFile()
    {
        if(!File.Exists(_source.FilePath))
        {
            // A missing file gives an empty set and so clears every value. A read or parse error,
            // handled below, does not.
            return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            string json = File.ReadAllText(_source.FilePath);
            using JsonDocument doc = JsonDocument.Parse(json);
            Dictionary<string,string?> result = new(StringComparer.OrdinalIgnoreCase);
            Flatten(doc.RootElement, string.Empty, result);
            return result;
        }
        catch(Exception ex)
        {
            // LoggerFactory is optional on the source, so with no factory the failure is silent.
            _source.LoggerFactory?.CreateLogger<JsonDpapiConfigurationProvider>()
                ?.LogWarning(ex, "Failed to read config.json at {Path}", _source.FilePath);
            // Keep the current values so a partly written file does not clear them.
            return new Dictionary<string, string?>(Data, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Example: {"sync":{"hosts":["a","b"],"port":8080}} gives sync:hosts:0=a, sync:hosts:1=b and
    /// sync:port=8080. Numbers keep their raw text, so 1.50 stays "1.50".
    /// </summary>
    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string?> result)
    {
        switch(element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach(JsonProperty property in element.EnumerateObject())
                {
                    var childKey = string.IsNullOrEmpty(prefix)
                        ? property.Name
                        : $"{prefix}:{property.Name}";
                    Flatten(property.Value, childKey, result);
                }
                break;

            case JsonValueKind.Array:
                var index = 0;
                foreach(JsonElement item in element.EnumerateArray())
                {
                    Flatten(item, $"{prefix}:{index}", result);
                    index++;
                }
                break;

            case JsonValueKind.String:
                // Only string values are checked for a DPAPI wrapper. Numbers, booleans and nulls
                // are stored as they are.
                result[prefix] = TryDecryptDpapi(element.GetString());
                break;

            case JsonValueKind.True:
                result[prefix] = "true";
                break;

            case JsonValueKind.False:
                result[prefix] = "false";
                break;

            case JsonValueKind.Number:
                result[prefix] = element.GetRawText();
                break;

            case JsonValueKind.Null:
                result[prefix] = null;
                break;
        }
    }

    /// <summary>
    /// Returns the input unchanged unless it both starts with the prefix and ends with the suffix.
    /// Any failure in the base64 decode or in Unprotect also returns the wrapped text as is.
    /// </summary>
    internal static string? TryDecryptDpapi(string? value)
    {
        if(value is null)
        {
            return null;
        }

        if(!value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            return value;
        }

        if(!value.EndsWith(DpapiSuffix, StringComparison.Ordinal))
        {
            return value;
        }

        try
        {
            // Strips the wrapper, e.g. "<dpapi:xyz>" gives "xyz".
            string base64 = value[DpapiPrefix.Length..^DpapiSuffix.Length];
            byte[] encryptedBytes = Convert.FromBase64String(base64);
            byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch
        {
            return value;
        }
    }

    private void StartWatching()
    {
        if(!_source.EnablePolling)
        {
            return;
        }

        var dir = Path.GetDirectoryName(_source.FilePath);
        var filter = Path.GetFileName(_source.FilePath);

        // The watcher is only made when the directory exists. The timer below is created either
        // way, so a file created later is still found by polling.
        if(dir is not null && Directory.Exists(dir))
        {
            _watcher = new FileSystemWatcher(dir, filter)
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };

            _watcher.Changed += (_, _) =>
            {
                Reload();
            };

            _watcher.Created += (_, _) =>
            {
                Reload();
            };
        }

        // The first tick comes one interval after Load, 30 seconds by default, and then repeats at
        // that interval.
        _pollingTimer = new Timer(_ =>
        {
            Reload();
        }, null, _source.PollingInterval, _source.PollingInterval);
    }

    public void Dispose()
    {
        // Repeated calls return here and do nothing.
        if(_disposed)
        {
            return;
        }

        _disposed = true;
        _watcher?.Dispose();
        _pollingTimer?.Dispose();
    }
}
