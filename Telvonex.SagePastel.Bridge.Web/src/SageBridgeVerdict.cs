using System.Net;
using Telvonex.SagePastel.Bridge.Host.Hosting;

namespace Telvonex.SagePastel.Bridge.Web;

/// <summary>Turns a gathered <see cref="SageBridgeCapture"/> into the operator's verdict.</summary>
/// <remarks>
/// Kept free of Blazor and free of I/O: it is given the world and returns its judgement, so it is
/// trivially testable.
/// </remarks>
public static class SageBridgeVerdict
{
    /// <summary>The service's registered name — a fixed service identifier, not versioned.</summary>
    public const string ServiceName = "TelvonexPastelBridge";

    /// <summary>The configuration tool the MSI copies next to the bridge. A binary name is a fixed
    /// on-disk identifier, not a release version — the same rule as <see cref="ServiceName"/>.</summary>
    public const string ToolExe = "Telvonex.SagePastel.Bridge.ConfigTool.exe";

    /// <summary>Where Sync's own bridge connection is configured.</summary>
    public const string SyncErpPage = "/integrations/sage-pastel?tab=settings";

    /// <summary>Deduces the verdict. Total: a gathering step that could not read something reports it
    /// as a statement and the rules here react to those statements.</summary>
    public static BridgeVerdict Build(SageBridgeCapture c)
    {
        var concerns = new List<BridgeConcern>();
        var reading = c.ConfigReading;
        var config = reading.Config;

        switch (c.Service)
        {
            case BridgeServiceState.NotInstalled:
                concerns.Add(new BridgeConcern(
                    ConcernLevel.Problem,
                    "The Sage Pastel Bridge is not installed on this server",
                    new ConcernFix("install the NorraDex MSI on the Sage server")));
                break;

            case BridgeServiceState.Stopped:
                concerns.Add(new BridgeConcern(
                    ConcernLevel.Problem,
                    "The bridge service is stopped, so no receipts reach Sage",
                    new ConcernFix("start it from an elevated prompt", "Start-Service " + ServiceName)));
                break;
        }

        // A missing file and an unreadable file are reported as one or the other, never both.
        // Validation errors are still listed after either.
        if (!reading.Location.Exists)
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Problem, "bridge-config.json was not found",
                Wizard(reading, null, "run the config wizard")));
        }
        else if (reading.ReadError is not null)
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Problem,
                "bridge-config.json cannot be read: " + reading.ReadError,
                Wizard(reading, null, "run the config wizard")));
        }

        // Funds are the only invalid settings that stop just one receipt type posting rather than
        // the bridge starting at all, so they are named on their own with an exact fix. Everything
        // else shuts the bridge down and goes in one generic group.
        var fundErrors = reading.ValidationErrors.Where(IsFundSettingError).ToList();
        // Every validation error lands in exactly one of the two groups, so none is reported
        // twice.
        var otherErrors = reading.ValidationErrors.Where(e => !IsFundSettingError(e)).ToList();

        if (otherErrors.Count > 0)
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Problem,
                otherErrors.Count == 1
                    ? "The bridge will refuse to start: 1 setting is missing or invalid"
                    : $"The bridge will refuse to start: {otherErrors.Count} settings are missing or invalid",
                Wizard(reading, null, "run the config wizard"),
                otherErrors));
        }

        if (fundErrors.Count > 0)
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Problem,
                fundErrors.Count == 1
                    ? "Receipt routing has 1 invalid fund setting"
                    : $"Receipt routing has {fundErrors.Count} invalid fund settings",
                Wizard(reading, "--funds", "run the wizard's funds step"),
                fundErrors));
        }

        foreach (var s in reading.Secrets)
        {
            // A secret with an unrecognised name still gets a fix. It opens the whole tool with no
            // switch.
            var (flag, tabName) = s.Name switch
            {
                "SdkLicenceKey1" or "SdkLicenceKey2" => ("--licence", "run the wizard's licence step"),
                "EvolutionPassword" => ("--agent", "run the wizard's agent step"),
                _ => ((string?)null, "run the config wizard"),
            };
            // Any other secret state adds no concern.
            switch (s.State)
            {
                case SecretState.Undecryptable:
                    concerns.Add(new BridgeConcern(
                        ConcernLevel.Problem,
                        s.Label + " cannot be decrypted on this server — a placeholder, or a config copied from another machine",
                        Wizard(reading, flag, tabName)));
                    break;
                case SecretState.PlainText:
                    // Not a problem: the bridge still starts and still decrypts the value. Stating it as a
                    // warning with a fix — never as a problem it does not cause.
                    concerns.Add(new BridgeConcern(
                        ConcernLevel.Warning,
                        s.Label + " is stored in plain text in bridge-config.json",
                        Wizard(reading, flag, tabName + " — it saves the value encrypted")));
                    break;
            }
        }

        foreach (var shadow in reading.Location.Shadowed)
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Warning,
                "Another bridge-config.json exists at " + shadow
                    + " — the service does not read it, so edits there change nothing"));
        }

        // Live results count only while the service reports Running. A capture taken from a
        // stopped service adds nothing about health, the licence, the secret or the currency mode.
        var live = c.Live is not null && c.Service == BridgeServiceState.Running ? c.Live : null;
        if (live is not null)
        {
            if (live.Health is null)
            {
                concerns.Add(new BridgeConcern(
                    ConcernLevel.Problem,
                    "The bridge is running but did not answer its health check: " + live.HealthError,
                    Wizard(reading, "--dry-run", "run the wizard's check mode (changes nothing)")));
            }
            else if (!live.Health.SdkLicenceValid)
            {
                concerns.Add(new BridgeConcern(
                    ConcernLevel.Warning,
                    "Statements and balances work, but receipts cannot be posted: the Sage SDK licence is not valid",
                    Wizard(reading, "--licence", "run the wizard's licence step")));
            }

            if (live.VersionUnauthorized)
            {
                concerns.Add(new BridgeConcern(
                    ConcernLevel.Problem,
                    "Sync's shared secret does not match the bridge's, so every call from Sync is refused",
                    new ConcernFix("set Sync's Sage bridge shared secret to the bridge's Listen.SharedSecret", Href: SyncErpPage)));
            }

            // A health answer with a blank currency mode is skipped rather than treated as a
            // mismatch.
            if (live.Health is not null && config is not null && !string.IsNullOrWhiteSpace(live.Health.CurrencyMode))
            {
                var configured = config.Pastel.CurrencyMode.ToString();
                // The mode is compared case-insensitively against the enum's name. For example,
                // "zar" from health and ZAR in the config count as equal.
                if (!string.Equals(live.Health.CurrencyMode, configured, StringComparison.OrdinalIgnoreCase))
                {
                    concerns.Add(new BridgeConcern(
                        ConcernLevel.Warning,
                        $"The bridge is running as {live.Health.CurrencyMode} but the config says {configured} — it has not been restarted since the change",
                        new ConcernFix("restart the bridge from an elevated prompt", "Restart-Service " + ServiceName)));
                }
            }
        }

        // This is checked whether or not the service is running, because the URL Sync uses can be
        // compared straight against the config on disk.
        if (config is not null && c.SyncBridgeUrl is not null && !SameEndpoint(c.SyncBridgeUrl, config.Listen.Url))
        {
            concerns.Add(new BridgeConcern(
                ConcernLevel.Problem,
                "Sync calls the bridge at " + c.SyncBridgeUrl + " but the bridge listens on " + config.Listen.Url,
                new ConcernFix("set Sync's Sage bridge URL to the bridge's Listen.Url", Href: SyncErpPage)));
        }

        // OrderBy relies on the enum order: Problem (0) sorts before Warning (1), and the sort is
        // stable, so concerns at the same level keep the order they were added in.
        var ordered = concerns.OrderBy(x => x.Level).ToList();
        return new BridgeVerdict(Headline(ordered), ordered);
    }

    /// <summary>The heading — how many things, never which ones.</summary>
    private static string Headline(IReadOnlyList<BridgeConcern> concerns) => concerns.Count switch
    {
        0 => "THE BRIDGE IS READY",
        1 => "1 THING NEEDS ATTENTION",
        _ => $"{concerns.Count} THINGS NEED ATTENTION",
    };

    /// <summary>The copyable command that opens the already-installed config tool on this reading's
    /// file. <c>ToolExe</c> is what the MSI copies next to the bridge, so the path below is assembled
    /// from the directory of <c>reading.Location.Path</c>.</summary>
    /// <param name="flag">A single switch that opens one section, or <c>null</c> for the whole tool.</param>
    /// <param name="text">What the operator is told to do.</param>
    internal static ConcernFix Wizard(BridgeConfigReading reading, string? flag, string text)
    {
        // GetDirectoryName returns null for a root or empty path. When there is no directory, the
        // fix points to the Start Menu entry instead of a command.
        var dir = Path.GetDirectoryName(reading.Location.Path);
        if (string.IsNullOrWhiteSpace(dir))
            return new ConcernFix(text + " (Start Menu → Configure Pastel Bridge)");

        var exe = Path.Combine(dir, "tools", ToolExe);
        // This builds a PowerShell call-operator line. For example, a config at
        // C:\B\bridge-config.json with "--funds" gives: &
        // "C:\B\tools\Telvonex.SagePastel.Bridge.ConfigTool.exe" "C:\B\bridge-config.json" --funds
        var command = $"& \"{exe}\" \"{reading.Location.Path}\"" + (flag is null ? "" : " " + flag);

        return new ConcernFix(text, Command: command);
    }

    /// <summary>Whether two bridge URLs point at the same endpoint. A port, scheme or loopback-host
    /// mismatch is the common cause of Sync's connection failing, and a byte comparison flags pure
    /// spelling differences (<c>localhost</c> vs <c>127.0.0.1</c>).</summary>
    internal static bool SameEndpoint(string a, string b)
    {
        static string Host(Uri u)
        {
            // Every loopback name is the same endpoint.
            return u.IsLoopback ? "loopback" : u.Host.ToLowerInvariant();
        }

        // Uri.TryCreate:
        // - treats '+' in the authority as invalid → normalise to '*' first;
        a = a.Replace("://+:", "://*:");
        b = b.Replace("://+:", "://*:");
        // - treats '*' in the authority as invalid too → HttpListener's wildcard
        //   is not a valid hostname to Uri, so substitute a placeholder hostname.
        a = a.Replace("://*:", "://any-host:");
        b = b.Replace("://*:", "://any-host:");

        // If either side will not parse, the fallback is a plain text comparison that ignores case
        // and a trailing slash.
        if (!Uri.TryCreate(a.Trim(), UriKind.Absolute, out var left)
            || !Uri.TryCreate(b.Trim(), UriKind.Absolute, out var right))
        {
            return string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        // A wildcard on either side matches any host. Scheme and port must still agree.
        var anyHost = left.Host == "any-host" || right.Host == "any-host";
        return left.Scheme == right.Scheme && left.Port == right.Port && (anyHost || Host(left) == Host(right));
    }

    /// <summary>Whether a setting error is about routing a specific receipt type — posting
    /// <i>that</i> type fails, but the bridge still starts and answers health checks.</summary>
    internal static bool IsFundSettingError(string error)
    {
        // These are matched as ordinal substrings of the error text. Any error that mentions
        // ".Funds" or "FundCodeLength" is grouped as a fund error.
        return error.Contains(".Funds", StringComparison.Ordinal)
            || error.Contains("FundCodeLength", StringComparison.Ordinal);
    }
}
