using Microsoft.Data.Sqlite;

namespace CalvoRia.WebApp.Infrastructure;

/// <summary>
/// Checks the Hangfire SQLite file before the storage opens it: creates its folder, and moves a
/// file that fails the integrity check aside so Hangfire starts on a fresh one.
/// </summary>
public static class HangfireStorageMaintenance
{
    public static void EnsureHealthy(string hangfireDbPath, ILogger logger)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(hangfireDbPath))!);
        if (!File.Exists(hangfireDbPath))
            return;

        string result;
        try
        {
            using var connection = new SqliteConnection($"Data Source={hangfireDbPath};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            result = command.ExecuteScalar()?.ToString() ?? "no result";
        }
        catch (SqliteException ex)
        {
            result = ex.Message;
        }

        if (string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInformation("Hangfire storage {Path} passed its integrity check", hangfireDbPath);
            return;
        }

        var quarantine = $"{hangfireDbPath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
        logger.LogWarning("Hangfire storage {Path} failed its integrity check ({Result}); moved to {Quarantine}", hangfireDbPath, result, quarantine);
        File.Move(hangfireDbPath, quarantine);
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            if (File.Exists(hangfireDbPath + suffix))
                File.Move(hangfireDbPath + suffix, quarantine + suffix);
        }
    }
}
