using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;

namespace Telvonex.Soltevik.SecureConfig;

/// <summary>
/// Flat-file JSON key-vault whose values are protected with machine-scoped DPAPI.
/// All file I/O is serialized through a static lock to prevent concurrent access race conditions.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecureConfigStore
{
    /// <summary>
    /// A static lock serializes store access only among threads of this process; other processes
    /// using the same file are not excluded.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _lastReadFailed;
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Test-only override — bypasses ProgramData path to use a writable temp directory.</summary>
    internal static string? _testStorePath;

    /// <summary>
    /// The test override takes precedence over any environment variable.
    /// </summary>
    public static string StorePath => _testStorePath ?? ComputeStorePath();

    /// <summary>Compute the store path based on environment. Keeps test override separate.</summary>
    private static string ComputeStorePath()
    {
        // If ASPNETCORE_ENVIRONMENT is set to any value, DOTNET_ENVIRONMENT is ignored. If neither
        // is set, the environment counts as Production.
        var env = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
               ?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
               ?? "Production";

        if (env.Equals("Development", System.StringComparison.OrdinalIgnoreCase))
        {
            var projectRoot = FindProjectRoot();
            return Path.Combine(projectRoot, "data", "service", "secure-config.json");
        }

        return Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "Telvonex Solutions", "Soltevik", "secure-config.json");
    }

    /// <summary>Walk up from the assembly directory to find the project root (contains .slnx, .sln, or both src/ and tools/).</summary>
    private static string FindProjectRoot()
    {
        // The walk starts from the assembly directory and returns the first ancestor that
        // qualifies. If none does, the current directory is used instead.
        var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
        while (dir != null)
        {
            if (dir.GetFiles("*.slnx").Length > 0 ||
                dir.GetFiles("*.sln").Length > 0 ||
                (dir.GetDirectories("src").Length > 0 && dir.GetDirectories("tools").Length > 0))
                return dir.FullName;
            dir = dir.Parent;
        }
        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Encrypts and saves plainTextValue under dbName using Windows DPAPI scoped to the local machine.
    /// </summary>
    public static void SetConnectionString(string dbName, string plainTextValue)
    {
        // LocalMachine scope means any account on this machine can decrypt the value. A file
        // copied to another machine cannot be decrypted there. Encryption happens before taking
        // the lock, which keeps the locked section short.
        var encryptedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainTextValue),
            null,
            DataProtectionScope.LocalMachine);
        var encryptedBase64 = System.Convert.ToBase64String(encryptedBytes);

        // Read, modify and write happen under one lock so concurrent saves don't drop each other's
        // keys.
        lock (_lock)
        {
            // The directory must exist before WriteRaw, because its temp file is created in the
            // same folder.
            EnsureDirectoryExists();
            var data = ReadRaw();
            if (_lastReadFailed)
                throw new IOException($"Could not read '{StorePath}'; the store was not modified.");
            data[dbName] = encryptedBase64;
            WriteRaw(data);
        }
    }

    /// <summary>
    /// Retrieves the decrypted connection string for dbName.
    /// Returns null if absent or decryption fails.
    /// </summary>
    public static string? GetConnectionString(string dbName)
    {
        lock (_lock)
        {
            var data = ReadRaw();
            if (!data.TryGetValue(dbName, out var encryptedBase64))
                return null;

            try
            {
                // If the file came from another machine, decryption throws CryptographicException,
                // and the method returns null.
                var decryptedBytes = ProtectedData.Unprotect(
                    System.Convert.FromBase64String(encryptedBase64),
                    null,
                    DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns a dictionary of all stored db-name → decrypted connection string pairs.
    /// Entries that fail decryption are silently skipped.
    /// </summary>
    public static Dictionary<string, string> GetAllConnectionStrings()
    {
        // Names that differ only in case collapse here, and the entry read last wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            foreach (var (dbName, encryptedBase64) in ReadRaw())
            {
                try
                {
                    var decryptedBytes = ProtectedData.Unprotect(
                        System.Convert.FromBase64String(encryptedBase64),
                        null,
                        DataProtectionScope.LocalMachine);
                    result[dbName] = Encoding.UTF8.GetString(decryptedBytes);
                }
                catch (CryptographicException)
                {
                    // Skip unreadable entries
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Removes the stored connection string for dbName. No-op if the store or key does not exist.
    /// </summary>
    public static void DeleteConnectionString(string dbName)
    {
        lock (_lock)
        {
            // Returning early avoids creating a store file just to delete from it.
            if (!File.Exists(StorePath)) return;
            var data = ReadRaw();
            // The file is rewritten only when a key was actually removed.
            if (data.Remove(dbName))
                WriteRaw(data);
        }
    }

    private static Dictionary<string, string> ReadRaw()
    {
        _lastReadFailed = false;
        var path = StorePath;
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var json = File.ReadAllText(path);
            // A file containing the JSON literal null yields an empty store.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json, _jsonOptions)
                   ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException ex)
        {
            // Log to Event Log so IT can detect the corrupted file and replace it
            var msg = $"[SecureConfigStore] secure-config.json at '{path}' is corrupted and cannot be parsed. " +
                      $"Run 'telvonex-soltevik-config setup' to reconfigure. Error: {ex.Message}";
            // Any Event Log failure is swallowed so the read still returns. Writing with a source
            // that isn't registered needs rights to create it.
            try
            {
                using var eventLog = new System.Diagnostics.EventLog("Application");
                eventLog.Source = "Telvonex Soltevik";
                eventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Error);
            }
            catch { /* EventLog write failed — avoid blocking the caller */ }
            System.Console.Error.WriteLine(msg);
            // A corrupted file reads as empty, so the next SetConnectionString rewrites it holding
            // only that one key.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Log to stderr so ops can investigate — avoids silent config loss
            var msg = $"[SecureConfigStore] Failed to read secure-config.json at '{path}'. " +
                     $"Error: {ex.Message}";
            System.Console.Error.WriteLine(msg);
            _lastReadFailed = true;
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void WriteRaw(Dictionary<string, string> data)
    {
        var path = StorePath;
        var dir = Path.GetDirectoryName(path)!;
        // The temp file is placed in the same directory so the move is a rename on one volume.
        // Readers then see either the old file or the new one, never a partial write.
        var tempPath = Path.Combine(dir, Path.GetRandomFileName());
        var json = JsonSerializer.Serialize(data, _jsonOptions);
        File.WriteAllText(tempPath, json);
        // If the move fails, the temp file is removed and the original exception is rethrown.
        try { File.Move(tempPath, path, overwrite: true); } catch { try { File.Delete(tempPath); } catch { } throw; }
    }

    private static void EnsureDirectoryExists()
    {
        var dir = Path.GetDirectoryName(StorePath)!;
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }
}
