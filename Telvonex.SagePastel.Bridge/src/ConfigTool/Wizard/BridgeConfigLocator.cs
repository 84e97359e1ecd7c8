using Microsoft.Win32;

namespace Telvonex.SagePastel.Bridge.ConfigTool.Wizard;

/// <summary>The result of asking where the bridge keeps its config file. The
/// same bridge tree can be installed more than once, so this records which
/// file was picked, why, and which other copies also exist.</summary>
public sealed class ConfigLocation
{
    /// <summary>True when there is a file to open - a missing config at a
    /// resolved path is still worth showing, because the wizard can create it.</summary>
    public bool Exists => !string.IsNullOrEmpty(Path) && File.Exists(Path);

    public string Path = string.Empty;

    /// <summary>In words: which rule picked this file.</summary>
    public string Source = string.Empty;

    /// <summary>Other candidate locations that ALSO have a file and lost.</summary>
    public List<string> Shadowed { get; } = new();
}

public static class BridgeConfigLocator
{
    private const string ServiceName = "TelvonexPastelBridge";
    private const string FileName = "bridge-config.json";

    /// <summary>Which file to open, in this order:
    /// 1. an explicit path given on the command line
    /// 2. the TelvonexPastelBridge service's own ImagePath, read out of the registry
    ///    - which directory the service was deployed into, not which directory
    ///    this tool happens to be running from
    /// 3. a list of candidate folders, the first one that has the file.</summary>
    public static ConfigLocation Resolve(string? explicitPath)
    {
        var location = new ConfigLocation();

        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // The explicit path wins even when no file is there yet, so the wizard can create it.
            // A relative path resolves against the current directory, not this tool's folder.
            location.Path = Path.GetFullPath(explicitPath);
            location.Source = "given on the command line";
            AddShadowed(location);
            return location;
        }

        var fromService = FromService();
        // A service path with no file falls through to the candidates. It is still kept as the
        // preferred target when nothing is found at all.
        if (fromService != null && File.Exists(fromService))
        {
            location.Path = fromService;
            location.Source = "the TelvonexPastelBridge service's own directory";
            AddShadowed(location);
            return location;
        }

        foreach (var (path, why) in Candidates())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            location.Path = path;
            location.Source = why;
            AddShadowed(location);
            return location;
        }

        // Nothing found anywhere - point at the service's own folder when it is
        // known, otherwise at the first candidate.
        location.Path = fromService ?? Candidates().First().Path;
        // Shadowed stays empty here, because no candidate has a file.
        location.Source = "not found";
        return location;
    }

    /// <summary>The config path next to the executable named in the service's
    /// registry ImagePath; only the exe path is taken from the front of the
    /// line, never its arguments. Returns null (never throws) when the service
    /// isn't installed or the registry can't be read.</summary>
    private static string? FromService()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            // A missing key, a missing value or a non-string value all end here as no service.
            if (key?.GetValue("ImagePath") is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            var exe = ExtractExePath(imagePath);
            if (string.IsNullOrWhiteSpace(exe))
            {
                return null;
            }

            var folder = Path.GetDirectoryName(exe);
            // GetDirectoryName gives null or empty for a bare root or file name, and that counts
            // as no service.
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
        }
        catch
        {
            // No rights to read HKLM, or the key can't be opened - treat it as
            // no service found.
            return null;
        }
    }

    /// <summary>The exe's own path out of a service ImagePath - a quoted path is
    /// taken between the quotes; an unquoted one is split after the first
    /// ".exe"; anything else returns null.</summary>
    public static string? ExtractExePath(string imagePath)
    {
        var span = imagePath.Trim();
        if (span.StartsWith("\"", StringComparison.Ordinal))
        {
            var close = span.IndexOf('"', 1);
            // IndexOf returns -1 when there is no closing quote, and 1 for an empty "" pair. Both
            // are rejected rather than returning an empty path.
            if (close <= 1)
            {
                return null;
            }
            return span.Substring(1, close - 1);
        }

        var exeIndex = span.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // This rejects both "not found" (-1) and a line that starts with ".exe", which has no file
        // name before it.
        if (exeIndex <= 0)
        {
            return null;
        }
        // For example, C:\Bridge\svc.exe -run gives C:\Bridge\svc.exe, so the arguments are
        // dropped.
        return span.Substring(0, exeIndex + ".exe".Length);
    }

    /// <summary>
    /// The order is the priority order, and the final fallback in Resolve takes the first entry.
    /// </summary>
    private static IEnumerable<(string Path, string Source)> Candidates()
    {
        // BaseDirectory ends in a separator. Trimming it first makes GetDirectoryName return the
        // parent: C:\Bridge\Tool\ gives C:\Bridge.
        var baseDir = AppContext.BaseDirectory;

        // The directory above this program's own.
        var parent = Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar));
        if (!string.IsNullOrEmpty(parent))
        {
            yield return (Path.Combine(parent, FileName),
                "the folder above this tool (the bridge's own folder)");
        }

        yield return (Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Telvonex Solutions", "PastelBridge", FileName),
            "the default install location");

        yield return (Path.Combine(baseDir, FileName), "next to this tool");
    }

    /// <summary>Records any other candidate that also has a file.</summary>
    private static void AddShadowed(ConfigLocation location)
    {
        foreach (var (path, _) in Candidates())
        {
            // The compare ignores case because Windows paths do. The Contains check skips
            // duplicates when two candidates resolve to the same file, such as the parent folder
            // also being the default install location.
            if (!File.Exists(path) || string.Equals(path, location.Path, StringComparison.OrdinalIgnoreCase)
                || location.Shadowed.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            location.Shadowed.Add(path);
        }
    }
}
