using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Single source of truth for where SyncEngine/SocketRelayServer databases live.
/// All processes MUST resolve the same root under %ProgramData%\Telvonex Solutions\CalvoRia
/// so Windows Service (Service Health tab) and dev runs both see the same data.
/// </summary>
public static class SharedConfigurationExtensions
{

    /// <summary>
    /// Resolves the path of a database file under the product root.
    /// The root is found by walking up from the working directory, then from the executable's
    /// base directory; if neither finds it, the shared ProgramData root is used.
    /// </summary>
    public static string ResolveProductRootDatabasePath(string defaultFile)
    {
        // The working directory is checked first. The base directory covers launches whose working
        // directory lies outside the repository.
        var root = FindSyncProductRoot(Directory.GetCurrentDirectory())
            ?? FindSyncProductRoot(AppContext.BaseDirectory)
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Telvonex Solutions", "CalvoRia");

        // Ensures the folder exists before SQLite opens a file there.
        Directory.CreateDirectory(root);
        return Path.Combine(root, defaultFile);
    }

    /// <summary>
    /// Feature-toggle KV store: always local to the host process (dev = repo data/, service = ProgramData).
    /// </summary>
    public static string ResolveConfigDatabasePath(string dataDir)
    {
        return Path.Combine(dataDir, "config.db");
    }

    public static string NormalizeSqliteConnectionString(this string? raw, string dataDir, string defaultFile)
    {
        string candidate;
        if(string.IsNullOrWhiteSpace(raw))
        {
            candidate = Path.Combine(dataDir, defaultFile);
        }
        else
        {
            // Only the first segment is examined. Everything after the first ';' is kept verbatim.
            var parts = raw.Split(';', 2);
            var ds = parts[0].Trim();
            if(ds.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
            {
                var fileRef = ds["Data Source=".Length..].Trim();
                if(fileRef.Length >= 2 && fileRef.StartsWith("\"") && fileRef.EndsWith("\""))
                {
                    fileRef = fileRef[1..^1];
                }
                candidate = Path.IsPathRooted(fileRef)
                    ? fileRef
                    : Path.Combine(dataDir, Path.GetFileName(fileRef));

                if(parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    return $"Data Source={candidate};{parts[1]}";
                }
                return $"Data Source={candidate}";
            }
            // A string whose first segment is not Data Source is replaced by the default file, and
            // its other options are dropped.
            candidate = Path.Combine(dataDir, defaultFile);
        }

        // Always return a Data Source connection (tests may inject in-memory/temp paths without opening them).
        return $"Data Source={candidate}";
    }

    /// <summary>
    /// Resolves the data directory from IConfiguration.
    /// Defaults to ProgramData service-owned directory unless overridden by config.
    /// </summary>
    public static string ResolveDataDirectory(this IConfiguration config)
    {
        var dataDir = config["DataDirectory"];
        string dir;
        if(!string.IsNullOrEmpty(dataDir))
        {
            // Resolve relative paths from appsettings against the executable's base directory,
            // not the working directory (which can drift in wrapped/consolidated builds).
            dir = Path.IsPathRooted(dataDir)
                ? dataDir
                : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, dataDir));
        }
        else
        {
            // DOTNET_ENVIRONMENT wins when both are set.
            var isDevelopment = string.Equals(
                config["DOTNET_ENVIRONMENT"] ?? config["ASPNETCORE_ENVIRONMENT"],
                "Development",
                StringComparison.OrdinalIgnoreCase);

            if(isDevelopment)
            {
                // One level above the base directory, e.g. C:\repo\app\bin\ resolves to
                // C:\repo\app\data.
                dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "data"));
            }
            else
            {
                var commonAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                dir = Path.Combine(commonAppData, "Telvonex Solutions", "CalvoRia");
            }
        }

        try
        {
            // Creating the folder here makes a permission failure surface at startup with
            // guidance, rather than on the first file write.
            Directory.CreateDirectory(dir);
        }
        catch(Exception ex) when(ex is UnauthorizedAccessException or IOException)
        {
            throw new InvalidOperationException(
                $"Cannot create the data directory '{dir}'. " +
                "Set DataDirectory in appsettings.json (or %ProgramData%\\Telvonex Solutions\\CalvoRia\\appsettings.Production.json) " +
                "to a location the service account can write to. " +
                "A service running as a virtual account cannot write inside Program Files.",
                ex);
        }

        return dir;
    }

    public static string ResolveLogsDirectory(this string dataDir)
    {
        var logsDir = Path.Combine(dataDir, "logs");
        Directory.CreateDirectory(logsDir);
        return logsDir;
    }

    /// <summary>Walks up until {repo}/soltevik/sync (or a folder holding CalvoRia.Engine.slnx) is found.</summary>
    private static string? FindSyncProductRoot(string startPath)
    {
        var dir = new DirectoryInfo(startPath);
        while(dir != null)
        {
            // The name check runs before the solution-file check at each level, so the nearest
            // matching folder wins.
            if(dir.Name.Equals("sync", StringComparison.OrdinalIgnoreCase)
               && (dir.Parent?.Name.Equals("soltevik", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return dir.FullName;
            }
            if(File.Exists(Path.Combine(dir.FullName, "CalvoRia.Engine.slnx")))
            {
                return dir.FullName;
            }
            // Ends at the filesystem root, where Parent is null.
            dir = dir.Parent;
        }
        return null;
    }
}
