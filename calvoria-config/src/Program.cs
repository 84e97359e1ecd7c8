/*
 * Command-line tool that edits the JSON settings a hosted web service reads and controls that
 * Windows service through sc.exe. Main works out two paths once: the override file under the
 * common application data folder (the ProgramData variable wins when set), and a config.json in a
 * data directory resolved from environment variables plus that override file. It then sends the
 * first argument to one command method. Settings commands do a full read-modify-write of the
 * override file through LoadOrCreateEnvironmentConfig, SetNestedValue and SaveEnvironmentConfig,
 * so keys they do not touch survive. Reads use either the override file alone or the override file
 * with a fallback to the base appsettings.json. setup, set-port, set-erp and set-fdms check for
 * administrator rights unless the environment name is Development, while install-cert and restart
 * always check.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Certificates;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Spectre.Console;

// =============================================================================
// CalvoRia Configuration Tool (Spectre.Console-based)
//
// Configures the CalvoRia engine by reading/writing the override file the web app reads, at
// CommonApplicationData\Contoso Software\CalvoRia\appsettings.Production.json (%ProgramData% when set),
// and config.json in the web app's data directory.
// =============================================================================

public class Program
{
    /// <summary>
    /// Returns the process exit code, where 0 means success and 1 means the command failed or was
    /// refused; every command method returns that value directly.
    /// </summary>
    public static int Main(string[] args)
    {
        // The ProgramData variable is read first so that a value set in the environment takes
        // precedence over the special-folder lookup.
        string productDataDir = Path.Combine(Environment.GetEnvironmentVariable("ProgramData")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Software", "CalvoRia");
        // Every read and write of settings goes to this one file, which is passed by reference
        // through all the helpers below.
        string configOverridePath = Path.Combine(productDataDir, "appsettings.Production.json");
        // The override file is added after environment variables, so a key it defines takes
        // precedence over the same key from the environment in the configuration handed to
        // ResolveDataDirectory; the file is optional, so a missing file does not throw here.
        string configJsonPath = Path.Combine(SharedConfigurationExtensions.ResolveDataDirectory(new ConfigurationBuilder()
            .AddEnvironmentVariables().AddJsonFile(configOverridePath, optional: true).Build()), "config.json");

        // Running the tool with no arguments prints help and counts as success.
        if (args.Length == 0)
        {
            ShowHelp(ref productDataDir, ref configOverridePath);
            return 0;
        }

        // Commands match case-insensitively, so "SET-PORT" works too. An unknown command falls
        // through to ShowHelp, which returns 0, so a mistyped command does not produce a failing
        // exit code.
        return args[0].ToLowerInvariant() switch
        {
            "setup" => Setup(ref productDataDir, ref configOverridePath),
            "status" => Status(ref productDataDir, ref configOverridePath),
            "set-port" => SetPort(args, ref productDataDir, ref configOverridePath),
            "set-erp" => SetErp(args, ref productDataDir, ref configOverridePath),
            "set-fdms" => SetFdms(args, ref productDataDir, ref configOverridePath),
            "install-cert" => InstallCert(args, ref configJsonPath),
            "test" => Test(ref productDataDir, ref configOverridePath),
            "restart" => RestartService(),
            _ => ShowHelp(ref productDataDir, ref configOverridePath),
        };
    }

    // =========================================================================
    // Commands
    // =========================================================================

    private static int ShowHelp(ref string productDataDir, ref string configOverridePath)
    {
        // Prints usage and always returns 0; the productDataDir reference is not read here.
        AnsiConsole.Write(new FigletText("CalvoRia").Color(Color.Blue));
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]CalvoRia Engine Configuration Tool[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[yellow]Usage:[/]");
        AnsiConsole.MarkupLine("  calvoria-config [grey][[command]][/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[yellow]Commands:[/]");

        // The table has no borders or headers so it renders as a plain two-column list of command
        // and description.
        var table = new Table()
            .NoBorder()
            .HideHeaders();
        table.AddColumn("Command");
        table.AddColumn("Description");
        table.AddRow("[green]setup[/]", "Interactive guided setup (port, ERP provider, FDMS)");
        table.AddRow("[green]status[/]", "Show current effective configuration and service state");
        table.AddRow("[green]set-port[/] [grey]<port>[/]", "Set the HTTP listening port (1-65535)");
        // Doubled square brackets are Spectre markup escapes that render as single literal
        // brackets around the optional argument.
        table.AddRow("[green]set-erp[/] [grey]<Dalrofen|Sage> [[--endpoint <url>]][/]", "Set active ERP provider and its endpoint");
        table.AddRow("[green]set-fdms[/] [grey]<key> <value>[/]", "Set a single FDMS configuration value");
        table.AddRow("[green]install-cert[/] [grey]<file.pfx>[/]", "Install the ZIMRA device certificate (hardened)");
        table.AddRow("[green]test[/]", "Probe ERP endpoint and FDMS API URL");
        table.AddRow("[green]restart[/]", "Restart the CalvoRia Windows service");
        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        // Shows whether the override file already exists, since every setting is otherwise read
        // from the base appsettings.json.
        var overrideExists = File.Exists(configOverridePath)
            ? "[green]found[/]" : "[grey]not found[/]";
        AnsiConsole.MarkupLine($"[yellow]Config override:[/] {overrideExists}  {Markup.Escape(configOverridePath)}");
        AnsiConsole.WriteLine();
        return 0;
    }

    /// <summary>
    /// Walks through three sections in order: port, ERP provider, then the Fdms settings. Each
    /// section saves on its own, so answers already given are kept even if a later prompt is
    /// cancelled.
    /// </summary>
    private static int Setup(ref string productDataDir, ref string configOverridePath)
    {
        AnsiConsole.Write(new FigletText("CalvoRia").Color(Color.Blue));
        AnsiConsole.MarkupLine("[bold]Interactive Setup[/]");
        AnsiConsole.WriteLine();

        // Outside the Development environment, a non-elevated run stops here with exit code 1,
        // before anything is written.
        if (!GetEnvironmentName().Equals("Development", StringComparison.OrdinalIgnoreCase)
            && !EnsureAdmin())
        {
            return 1;
        }

        // -- 1: Port --
        EnsureProductDataDir(ref productDataDir);
        // The port section starts by creating the product data directory, so the first save can
        // create the override file.
        AnsiConsole.Write(new Rule("[bold]HTTP Port[/]").LeftJustified());
        // The port shown comes from the override file, then the base file, then 7080, by way of
        // GetCurrentPort.
        int currentPort = GetCurrentPort(ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"  Current HTTP port: [blue]{currentPort}[/]");

        // Defaults to no, so pressing Enter leaves the port unchanged.
        if (AnsiConsole.Confirm("Configure HTTP port?", defaultValue: false))
        {
            string rawPort = AnsiConsole.Prompt(
                new TextPrompt<string>("  Port:")
                    .DefaultValue(currentPort.ToString()));

            // An invalid entry only prints an error and the wizard carries on without saving.
            // Warnings for ports below 1024 or ports already in use do not stop the save.
            if (ValidatePort(rawPort, out int chosenPort))
            {
                SetHttpPort(chosenPort, ref productDataDir, ref configOverridePath);
                // Only shortcut files that already exist are rewritten, so on a machine without
                // them this prints nothing.
                WriteShortcutUrl(chosenPort);
                AnsiConsole.MarkupLine("  [green]Port saved.[/]");
            }
        }

        AnsiConsole.WriteLine();

        // -- 2: ERP Provider --
        AnsiConsole.Write(new Rule("[bold]ERP Provider[/]").LeftJustified());
        // Reads only the override file, so a provider set only in the base appsettings.json shows
        // here as not set.
        string? currentProvider = GetConfigValue("ErpSettings:ActiveProvider", ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"  Current provider: [blue]{currentProvider ?? "[grey](not set)[/]"}[/]");

        // This step has no skip option: a provider is always chosen and written, even when it
        // matches the current one.
        var providerChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("  Active ERP provider:")
                .AddChoices(["Dalrofen", "Sage"]));

        if (providerChoice == "Dalrofen")
        {
            // The prompt default is the URL already in the override file, falling back to a
            // built-in local address.
            string defaultUrl = GetConfigValue("ErpSettings:Dalrofen:GrpcServiceUrl", ref productDataDir, ref configOverridePath)
                ?? "https://localhost:7001";
            string grpcUrl = AnsiConsole.Prompt(
                new TextPrompt<string>("  Dalrofen gRPC URL:")
                    .DefaultValue(defaultUrl));

            // The file is reloaded just before each write, so the port saved in the earlier
            // section is part of this root and is not lost.
            var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);
            SetNestedValue(root, "ErpSettings:ActiveProvider", providerChoice);
            SetNestedValue(root, "ErpSettings:Dalrofen:GrpcServiceUrl", grpcUrl);
            SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
        }
        else
        {
            // The bridge provider branch mirrors the gRPC one but stores its URL under a different
            // key.
            string defaultUrl = GetConfigValue("ErpSettings:Sage:BridgeUrl", ref productDataDir, ref configOverridePath)
                ?? "http://127.0.0.1:5701";
            string bridgeUrl = AnsiConsole.Prompt(
                new TextPrompt<string>("  Sage Bridge URL:")
                    .DefaultValue(defaultUrl));

            var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);
            SetNestedValue(root, "ErpSettings:ActiveProvider", providerChoice);
            SetNestedValue(root, "ErpSettings:Sage:BridgeUrl", bridgeUrl);
            SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
        }

        AnsiConsole.MarkupLine($"  [green]ERP provider set to {providerChoice}.[/]");
        AnsiConsole.WriteLine();

        // -- 3: FDMS --
        AnsiConsole.Write(new Rule("[bold]FDMS (Fiscal Device)[/]").LeftJustified());

        // Defaults to no; when skipped, every existing Fdms value stays as it is.
        if (AnsiConsole.Confirm("Configure FDMS settings?", defaultValue: false))
        {
            var fdmsEnv = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("  FDMS environment:")
                    .AddChoices(["Test", "Production"]));

            // The chosen environment only picks the suggested API URL used when the override file
            // has no ApiUrl.
            string defaultApiUrl = fdmsEnv == "Production"
                ? "https://fdmsapi.zimra.co.zw"
                : "https://fdmsapitest.zimra.co.zw";
            // An ApiUrl already in the override file wins over the environment default. For
            // example, switching to Production while the file still holds the test URL keeps
            // suggesting the test URL.
            string apiUrl = AnsiConsole.Prompt(
                new TextPrompt<string>("  FDMS API URL:")
                    .DefaultValue(GetConfigValue("Fdms:ApiUrl", ref productDataDir, ref configOverridePath) ?? defaultApiUrl));

            // The prompt accepts free text, so a non-numeric value can be entered here.
            string deviceId = AnsiConsole.Prompt(
                new TextPrompt<string>("  Device ID (numeric):")
                    .DefaultValue(GetConfigValue("Fdms:DeviceId", ref productDataDir, ref configOverridePath) ?? "1"));

            var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);
            SetNestedValue(root, "Fdms:Environment", fdmsEnv);
            SetNestedValue(root, "Fdms:ApiUrl", apiUrl);
            // The device ID is stored as a JSON number only when it parses; input such as "abc" is
            // dropped silently and the previous value stays in the file.
            if (int.TryParse(deviceId, out int numericDeviceId))
                SetNestedValue(root, "Fdms:DeviceId", numericDeviceId);

            SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
            AnsiConsole.MarkupLine("  [green]FDMS settings saved.[/]");
        }

        AnsiConsole.WriteLine();

        // -- Done --
        AnsiConsole.Write(new Rule("[green]Setup Complete[/]").LeftJustified());
        // QueryServiceStatus returns fixed strings, and only "Running" and "Stopped" lead to an
        // offer to act.
        var status = QueryServiceStatus();

        if (status == "Running")
        {
            AnsiConsole.MarkupLine($"Service is currently [green]{status}[/].");
            AnsiConsole.MarkupLine("[yellow]Note:[/] The service must be restarted for configuration changes to take effect.");
            // Defaults to yes because the new settings apply only after a restart.
            if (AnsiConsole.Confirm("Restart the service now?", defaultValue: true))
                RestartService();
        }
        else if (status == "Stopped")
        {
            AnsiConsole.MarkupLine($"Service is currently [yellow]{status}[/].");
            // The result of the start command is not checked here; RunScCommand prints sc.exe's
            // own message when it fails.
            if (AnsiConsole.Confirm("Start the service now?", defaultValue: false))
                RunScCommand("start");
        }
        else
        {
            AnsiConsole.MarkupLine($"Service status: [yellow]{status}[/]");
        }

        return 0;
    }

    /// <summary>
    /// Read-only report. It needs no elevation and writes nothing.
    /// </summary>
    private static int Status(ref string productDataDir, ref string configOverridePath)
    {
        AnsiConsole.Write(new FigletText("CalvoRia").Color(Color.Blue));
        AnsiConsole.MarkupLine("[bold]Current Configuration Status[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]HTTP Port[/]");
        int port = GetCurrentPort(ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"  Port: [blue]{port}[/]  (http://127.0.0.1:{port})");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]ERP Provider[/]");
        // Uses the effective lookup: the override file first, then the base appsettings.json.
        string? provider = GetConfigValueFromEffective("ErpSettings:ActiveProvider", ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"  Active provider: {FormatValue(provider)}");

        // The provider is matched case-insensitively. A value that is neither known provider
        // prints no URL line.
        if (!string.IsNullOrEmpty(provider))
        {
            if (provider.Equals("Dalrofen", StringComparison.OrdinalIgnoreCase))
            {
                string? grpcUrl = GetConfigValueFromEffective("ErpSettings:Dalrofen:GrpcServiceUrl", ref productDataDir, ref configOverridePath);
                AnsiConsole.MarkupLine($"  Dalrofen gRPC URL: {FormatValue(grpcUrl)}");
            }
            else if (provider.Equals("Sage", StringComparison.OrdinalIgnoreCase))
            {
                string? bridgeUrl = GetConfigValueFromEffective("ErpSettings:Sage:BridgeUrl", ref productDataDir, ref configOverridePath);
                AnsiConsole.MarkupLine($"  Sage Bridge URL: {FormatValue(bridgeUrl)}");
            }
        }
        AnsiConsole.WriteLine();

        // -- FDMS --
        AnsiConsole.MarkupLine("[bold]FDMS[/]");
        var fdmsTable = new Table().NoBorder().HideHeaders();
        fdmsTable.AddColumn("Key");
        fdmsTable.AddColumn("Value");

        // The two arrays are parallel: label i describes field i, so a new field needs entries at
        // the same position in both.
        string[] fdmsFields = ["ApiUrl", "QrUrl", "DeviceId", "DeviceName", "Environment", "IsEnabled", "OperatingMode"];
        string[] fdmsLabels = ["API URL", "QR URL", "Device ID", "Device Name", "Environment", "Enabled", "Operating Mode"];
        for (int i = 0; i < fdmsFields.Length; i++)
        {
            // Numbers and booleans come back as their JSON text, so a DeviceId of 42 shows as "42"
            // and IsEnabled shows as "true".
            string? val = GetConfigValueFromEffective($"Fdms:{fdmsFields[i]}", ref productDataDir, ref configOverridePath);
            fdmsTable.AddRow($"  {fdmsLabels[i]}", FormatValue(val));
        }
        AnsiConsole.Write(fdmsTable);
        AnsiConsole.WriteLine();

        // -- Service --
        bool overrideExists = File.Exists(configOverridePath);
        AnsiConsole.MarkupLine($"[bold]Config override:[/] {(overrideExists ? "[green]found[/]" : "[grey]not found[/]")}");
        AnsiConsole.MarkupLine($"  {Markup.Escape(configOverridePath)}");
        AnsiConsole.WriteLine();

        var status = QueryServiceStatus();
        // Running shows green, Stopped yellow, and every other state, including Not installed and
        // the non-Windows message, shows red.
        var statusColor = status == "Running" ? "green" : status == "Stopped" ? "yellow" : "red";
        AnsiConsole.MarkupLine($"[bold]Service status:[/] [{statusColor}]{status}[/]");

        return 0;
    }

    /// <summary>
    /// Input is checked before elevation, so an invalid port fails without needing an elevated
    /// prompt.
    /// </summary>
    private static int SetPort(string[] args, ref string productDataDir, ref string configOverridePath)
    {
        if (args.Length < 2)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Usage: calvoria-config set-port <port>");
            AnsiConsole.MarkupLine("  Example: calvoria-config set-port 8080");
            return 1;
        }

        // ValidatePort prints its own error, so this path only returns the exit code.
        if (!ValidatePort(args[1], out int newPort))
            return 1;

        if (!GetEnvironmentName().Equals("Development", StringComparison.OrdinalIgnoreCase)
            && !EnsureAdmin())
            return 1;

        EnsureProductDataDir(ref productDataDir);
        // The old port is read before the write so the table can show both values.
        int oldPort = GetCurrentPort(ref productDataDir, ref configOverridePath);

        var table = new Table();
        table.AddColumn("Endpoint");
        table.AddColumn("Old");
        table.AddColumn("New");
        table.AddRow("HTTP", oldPort.ToString(), $"[green]{newPort}[/]");
        AnsiConsole.Write(table);

        // SetHttpPort changes only the Kestrel HTTP URL and leaves the rest of the override file
        // as it was.
        SetHttpPort(newPort, ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"[green]Port updated.[/] Override file: {Markup.Escape(configOverridePath)}");
        WriteShortcutUrl(newPort);

        var status = QueryServiceStatus();

        // Only a running service gets the restart offer; a stopped one picks up the new port when
        // it is next started.
        if (status == "Running")
        {
            AnsiConsole.MarkupLine("[yellow]Note:[/] The service must be restarted for port changes to take effect.");
            if (AnsiConsole.Confirm("Restart the service now?", defaultValue: true))
                RestartService();
        }

        return 0;
    }

    /// <summary>
    /// Sets the active provider and, optionally, that provider's endpoint. The provider name is
    /// checked before elevation.
    /// </summary>
    private static int SetErp(string[] args, ref string productDataDir, ref string configOverridePath)
    {
        if (args.Length < 2)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Usage: calvoria-config set-erp <Dalrofen|Sage> [[--endpoint <url>]]");
            return 1;
        }

        var provider = args[1];
        // Only the two known provider names are accepted, in any casing.
        if (!provider.Equals("Dalrofen", StringComparison.OrdinalIgnoreCase)
            && !provider.Equals("Sage", StringComparison.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Unknown provider '{Markup.Escape(provider)}'. Valid values: Dalrofen, Sage");
            return 1;
        }

        string? endpoint = null;
        // The loop stops one short of the end so that args[i + 1] always exists; a trailing
        // "--endpoint" with no value is ignored. For "set-erp Sage --endpoint <url>", i starts at
        // 2 and the endpoint is args[3].
        for (int i = 2; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--endpoint", StringComparison.OrdinalIgnoreCase))
            {
                endpoint = args[i + 1];
                break;
            }
        }

        if (!GetEnvironmentName().Equals("Development", StringComparison.OrdinalIgnoreCase)
            && !EnsureAdmin())
            return 1;

        EnsureProductDataDir(ref productDataDir);
        var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);

        // The provider is stored exactly as typed, so "sage" stays lowercase; Status and Test
        // compare it case-insensitively.
        SetNestedValue(root, "ErpSettings:ActiveProvider", provider);

        if (provider.Equals("Dalrofen", StringComparison.OrdinalIgnoreCase))
        {
            // Without --endpoint, the stored URL for the chosen provider is left unchanged.
            if (endpoint != null)
            {
                SetNestedValue(root, "ErpSettings:Dalrofen:GrpcServiceUrl", endpoint);
                AnsiConsole.MarkupLine($"  Dalrofen gRPC URL: [blue]{Markup.Escape(endpoint)}[/]");
            }
        }
        else
        {
            if (endpoint != null)
            {
                SetNestedValue(root, "ErpSettings:Sage:BridgeUrl", endpoint);
                AnsiConsole.MarkupLine($"  Sage Bridge URL: [blue]{Markup.Escape(endpoint)}[/]");
            }
        }

        SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"[green]ActiveProvider set to {provider}.[/]");
        return 0;
    }

    /// <summary>
    /// Writes one value under the Fdms section. Unknown keys are allowed only after confirmation.
    /// </summary>
    private static int SetFdms(string[] args, ref string productDataDir, ref string configOverridePath)
    {
        // Without both a key and a value, the command prints the known key list and fails.
        if (args.Length < 3)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Usage: calvoria-config set-fdms <key> <value>");
            AnsiConsole.MarkupLine("  Example: calvoria-config set-fdms ApiUrl https://fdmsapi.zimra.co.zw");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]Known FDMS keys:[/]");
            foreach (var k in FdmsConfigurationKeys.GetAllKeys())
                AnsiConsole.MarkupLine($"  {k}");
            return 1;
        }

        string key = args[1];
        string value = args[2];

        // Key matching is case-insensitive. The same set is used below to restore the known key's
        // own casing.
        var knownKeys = FdmsConfigurationKeys.GetAllKeys()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!knownKeys.Contains(key))
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] '{Markup.Escape(key)}' is not a known FDMS key. Known keys:");
            foreach (var k in FdmsConfigurationKeys.GetAllKeys())
                AnsiConsole.MarkupLine($"  {k}");
            // Defaults to no, so an unattended run with an unknown key writes nothing.
            if (!AnsiConsole.Confirm("Write it anyway?", defaultValue: false))
                return 1;
        }
        // A known key is written in its own casing, so "apiurl" does not add a second key beside "ApiUrl".
        key = knownKeys.TryGetValue(key, out var knownKey) ? knownKey : key;

        // Elevation is checked only after any confirmation prompt, so a non-elevated run still
        // asks before failing.
        if (!GetEnvironmentName().Equals("Development", StringComparison.OrdinalIgnoreCase)
            && !EnsureAdmin())
            return 1;

        EnsureProductDataDir(ref productDataDir);

        // Masking applies only to the console echo; the value is passed to SetNestedValue as
        // given.
        var sensitiveKeys = FdmsConfigurationKeys.GetSensitiveKeys()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string displayValue = sensitiveKeys.Contains(key) ? "****" : Markup.Escape(value);

        var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);
        // A numeric DeviceId is stored as a JSON number. Any other key, or a DeviceId that does
        // not parse, is stored as a string.
        if (key.Equals("DeviceId", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int deviceId))
            SetNestedValue(root, $"Fdms:{key}", deviceId);
        else
            SetNestedValue(root, $"Fdms:{key}", value);

        SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
        AnsiConsole.MarkupLine($"[green]Set[/] Fdms:{Markup.Escape(key)} = {displayValue}");
        return 0;
    }

    // =========================================================================
    // install-cert
    // =========================================================================

    private static int InstallCert(string[] args, ref string configJsonPath)
    {
        // Loads a PFX, or builds one from a PEM certificate and key pair, checks it, stores a
        // backup copy, imports it into the My store, records its path, thumbprint and store in
        // config.json, and grants the service account access to the key. This command always
        // requires elevation, even in Development.
        AnsiConsole.MarkupLine("[bold]Install ZIMRA device certificate[/]");
        AnsiConsole.WriteLine();

        if (!EnsureAdmin())
            return 1;

        // The positional path is used only when the second token is not a flag. For "install-cert
        // --cert a.pem --key b.pem", path stays null.
        string? path = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : null;
        string? password = FindArgValue(args, "--password");
        string? certPath  = FindArgValue(args, "--cert");
        string? keyPath   = FindArgValue(args, "--key");
        string? keyPass   = FindArgValue(args, "--key-passphrase");

        byte[] pfxBytes;
        try
        {
            // If either PEM option is given, both are required. The assembled PFX comes with its
            // own password, which replaces any --password value.
            if (certPath is not null || keyPath is not null)
            {
                if (certPath is null || keyPath is null)
                {
                    AnsiConsole.MarkupLine("[red]Error:[/] --cert and --key must be supplied together.");
                    return 1;
                }
                (pfxBytes, password) = CertificateStorageService.AssemblePfxFromPem(
                    File.ReadAllText(certPath), File.ReadAllText(keyPath), keyPass);
            }
            else
            {
                // Prompt when not supplied; surrounding quotes are trimmed.
                if (path is null)
                {
                    // The validator trims quotes before checking, so a pasted path wrapped in
                    // quotes is accepted.
                    path = AnsiConsole.Prompt(new TextPrompt<string>("  Path to the .pfx file:")
                        .Validate(p => File.Exists(p.Trim('"')) ? ValidationResult.Success() : ValidationResult.Error("[red]File not found[/]")));
                }
                // Quotes are trimmed for a path given on the command line too, and the existence
                // check below covers that case, which the prompt's validator never sees.
                path = path.Trim('"');
                if (!File.Exists(path))
                {
                    AnsiConsole.MarkupLine($"[red]Error:[/] File not found: {Markup.Escape(path)}");
                    return 1;
                }
                pfxBytes = File.ReadAllBytes(path);
            }
        }
        catch (Exception ex)
        {
            // Errors reading any input file, such as a missing PEM file or denied access, end the
            // command with exit code 1.
            AnsiConsole.MarkupLine($"[red]Error:[/] Could not read the certificate: {Markup.Escape(ex.Message)}");
            return 1;
        }

        // NullLogger: the CLI prints its own results; suppressing service logging keeps the output unpolluted.
        var configService = new JsonConfigService(configJsonPath, NullLogger<JsonConfigService>.Instance);

        // With no password given, the default certificate password stored in config.json is tried.
        if (password is null)
        {
            password = configService.GetAsync(FdmsConfigurationKeys.GetFullKey("DefaultCertificatePassword")).GetAwaiter().GetResult();
        }

        X509Certificate2? cert = null;
        // Tries the known password and then no password; the one that loads is kept in password
        // for the store import later.
        foreach (var attempt in new[] { password, null })
        {
            cert = TryLoadPfx(pfxBytes, attempt);
            if (cert is not null) { password = attempt; break; }
        }

        // Prompts until a password loads the file. Empty input is allowed, so an empty-string
        // password can be tried.
        while (cert is null)
        {
            string promptedPassword = AnsiConsole.Prompt(
                new TextPrompt<string>("  Certificate password:").Secret().AllowEmpty());
            cert = TryLoadPfx(pfxBytes, promptedPassword);
            if (cert is null)
                AnsiConsole.MarkupLine("[red]Incorrect password.[/]");
            else
                password = promptedPassword;
        }

        // Taking the certificate into a using declaration disposes it when the method returns on
        // any path below.
        using var disposableCert = cert;

        // A certificate without a private key is refused because the service signs with that key.
        if (!disposableCert.HasPrivateKey)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] This certificate has no private key; it cannot sign receipts.");
            return 1;
        }
        // Expiry is compared with local time, and the refusal happens before anything is stored or
        // imported.
        if (disposableCert.NotAfter < DateTime.Now)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Certificate expired on {disposableCert.NotAfter:yyyy-MM-dd}.");
            return 1;
        }

        // Backup copies are kept under the same directory as config.json.
        var storage = new CertificateStorageService(Path.GetDirectoryName(configJsonPath)!, NullLogger<CertificateStorageService>.Instance);
        string? subject = disposableCert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        // The device ID is displayed and later saved only when it is present and positive.
        int? deviceId = storage.ExtractDeviceIdFromSubject(subject);

        var table = new Table().NoBorder().HideHeaders();
        table.AddColumn("Field");
        table.AddColumn("Value");
        table.AddRow("Subject", FormatValue(subject));
        table.AddRow("Thumbprint", FormatValue(disposableCert.Thumbprint));
        table.AddRow("Expires", FormatValue(disposableCert.NotAfter.ToString("yyyy-MM-dd")));
        table.AddRow("Device ID", deviceId.HasValue && deviceId.Value > 0 ? FormatValue(deviceId.ToString()) : "[yellow](not in subject)[/]");
        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        // Warns within 30 days of expiry. Days truncates, so 29.6 days remaining prints as 29.
        if (disposableCert.NotAfter < DateTime.Now.AddDays(30))
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] This certificate expires in {(disposableCert.NotAfter - DateTime.Now).Days} day(s).");
        }

        if (!AnsiConsole.Confirm("Install this certificate?", defaultValue: true))
        {
            return 1;
        }

        string backupPath;
        string thumbprint;
        bool storeImported = false;
        try
        {
            // The backup copy is written before the import. If the import throws, the backup
            // remains but no settings are written.
            backupPath = storage.StoreAsync(pfxBytes).GetAwaiter().GetResult();
            AnsiConsole.MarkupLine($"[green]Stored[/] backup copy at {Markup.Escape(backupPath)}");

            // The store location is returned by the import, so the recorded store and the later
            // lookup both use where the key actually went.
            var (importedThumbprint, location) = storage.ImportToStore(pfxBytes, password!);
            thumbprint = importedThumbprint;
            storeImported = true;
            AnsiConsole.MarkupLine($"[green]Imported[/] into {location}\\My as a non-exportable key");

            // These settings are written only after the import has returned, because any exception
            // jumps straight to the catch below.
            Set(configService, "DeviceCertificateFilePath", backupPath);
            Set(configService, "DeviceCertificateThumbprint", thumbprint);
            Set(configService, "DeviceCertificateStore", location.ToString());
            if (deviceId.HasValue && deviceId.Value > 0)
            {
                Set(configService, "DeviceId", deviceId.Value.ToString());
            }

            // The certificate is reopened from the store by thumbprint so access is granted on the
            // stored key; the using declaration disposes that copy.
            using var storedCert = FindExisting(thumbprint, location);
            // A failed or impossible grant is only a warning and the install still completes.
            if (storedCert is not null && storage.GrantPrivateKeyAccess(storedCert, @"NT SERVICE\CalvoRia"))
            {
                AnsiConsole.MarkupLine(@"[green]Granted[/] NT SERVICE\CalvoRia read access to the private key");
            }
            else
            {
                AnsiConsole.MarkupLine(@"[yellow]Warning:[/] could not grant NT SERVICE\CalvoRia access to the private key. The service may fail to sign receipts; grant it manually via certlm.msc (Manage Private Keys on the certificate).");
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }

        // DeviceCertificatePassword: empty when the store import succeeded; the password
        // is only kept when the import did not succeed.
        Set(configService, "DeviceCertificatePassword",
            storeImported ? string.Empty : (password ?? string.Empty), sensitive: true);

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[green]Certificate installed.[/]");
        AnsiConsole.MarkupLine(storeImported
            ? "The PFX password was [green]not[/] stored — the service authenticates by thumbprint."
            : "[yellow]The PFX password was stored (DPAPI-encrypted)[/] because the store import did not apply.");
        AnsiConsole.WriteLine();

        // The restart's own exit code becomes the command's result.
        if (AnsiConsole.Confirm("Restart the CalvoRia service now to apply it?", true))
            return RestartService();
        AnsiConsole.MarkupLine("[yellow]Restart the CalvoRia service to apply the new certificate.[/]");
        return 0;
    }

    /// <summary>
    /// Attempt to load a PFX. Returns <c>null</c> when it cannot be loaded.
    /// </summary>
    internal static X509Certificate2? TryLoadPfx(byte[] bytes, string? password)
    {
        // Any exception maps to null, so a wrong password and a corrupt file look the same to
        // callers, which then try another password.
        try
        {
            return X509CertificateLoader.LoadPkcs12(
                bytes, password, X509KeyStorageFlags.DefaultKeySet);
        }
        catch
        {
            return null;
        }
    }

    internal static X509Certificate2? FindExisting(string thumbprint, StoreLocation location)
    {
        // Searches only the My store at the given location and returns the first match, or null.
        // validOnly is false, so expired certificates are still found. The returned certificate is
        // not tied to the store's disposal and is the caller's to dispose.
        using var store = new X509Store(StoreName.My, location);
        store.Open(OpenFlags.ReadOnly);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        return matches.Count > 0 ? matches[0] : null;
    }

    internal static void Set(JsonConfigService service, string key, string value, bool sensitive = false)
        => service.SetAsync(FdmsConfigurationKeys.GetFullKey(key), value, sensitive).GetAwaiter().GetResult();

    /// <summary>
    /// Scans the CLI argument array for <paramref name="name"/> (case-insensitive)
    /// and returns the value that immediately follows it, or <c>null</c> when the
    /// name is absent or is the last token.
    /// </summary>
    internal static string? FindArgValue(string[] args, string name)
    {
        // Only the first occurrence counts, and the following token is returned even if it is
        // itself a flag: "--password --cert" yields "--cert".
        int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // =========================================================================
    // test
    // =========================================================================

    private static int Test(ref string productDataDir, ref string configOverridePath)
    {
        // Probes the configured ERP endpoint, then the Fdms API URL, one after the other behind a
        // spinner each, and renders the table once all probes are done. Always returns 0, whatever
        // the probe results.
        AnsiConsole.Write(new FigletText("CalvoRia").Color(Color.Blue));
        AnsiConsole.MarkupLine("[bold]Endpoint Probe Results[/]");
        AnsiConsole.WriteLine();

        var table = new Table();
        table.AddColumn("Endpoint");
        table.AddColumn("URL");
        table.AddColumn("Status");
        table.AddColumn("Details");

        string? provider = GetConfigValueFromEffective("ErpSettings:ActiveProvider", ref productDataDir, ref configOverridePath);
        // A provider that is set but matches neither known name adds no ERP row at all.
        if (string.IsNullOrEmpty(provider))
        {
            table.AddRow("ERP", "[grey](not set)[/]", "[grey]Skipped[/]", "No active provider configured");
        }
        else if (provider.Equals("Dalrofen", StringComparison.OrdinalIgnoreCase))
        {
            // With no URL configured, the same built-in default used by setup is probed.
            string grpcUrl = GetConfigValueFromEffective("ErpSettings:Dalrofen:GrpcServiceUrl", ref productDataDir, ref configOverridePath)
                ?? "https://localhost:7001";
            AnsiConsole.Status().Start($"Probing Dalrofen gRPC at {grpcUrl}...", _ =>
            {
                // The table is filled inside the status callback, so the row exists before the
                // table is written below.
                var (success, output) = ProbeHttpEndpoint(grpcUrl);
                table.AddRow("Dalrofen gRPC", Markup.Escape(grpcUrl), success ? "[green]OK[/]" : "[red]Failed[/]", Markup.Escape(output!));
            });
        }
        else if (provider.Equals("Sage", StringComparison.OrdinalIgnoreCase))
        {
            string bridgeUrl = GetConfigValueFromEffective("ErpSettings:Sage:BridgeUrl", ref productDataDir, ref configOverridePath)
                ?? "http://127.0.0.1:5701";
            AnsiConsole.Status().Start($"Probing Sage Bridge at {bridgeUrl}...", _ =>
            {
                var (success, output) = ProbeHttpEndpoint(bridgeUrl);
                table.AddRow("Sage Bridge", Markup.Escape(bridgeUrl), success ? "[green]OK[/]" : "[red]Failed[/]", Markup.Escape(output!));
            });
        }

        // The API URL uses the effective lookup, so a value set only in the base appsettings.json
        // is still probed.
        string? fdmsApiUrl = GetConfigValueFromEffective("Fdms:ApiUrl", ref productDataDir, ref configOverridePath);
        if (string.IsNullOrEmpty(fdmsApiUrl))
        {
            table.AddRow("FDMS API", "[grey](not set)[/]", "[grey]Skipped[/]", "ApiUrl not configured");
        }
        else
        {
            AnsiConsole.Status().Start($"Probing FDMS API at {fdmsApiUrl}...", _ =>
            {
                var (success, output) = ProbeHttpEndpoint(fdmsApiUrl);
                table.AddRow("FDMS API", Markup.Escape(fdmsApiUrl), success ? "[green]OK[/]" : "[red]Failed[/]", Markup.Escape(output!));
            });
        }

        AnsiConsole.Write(table);
        return 0;
    }

    /// <summary>
    /// Stops and (re)starts the CalvoRia Windows service, waiting for it to reach the
    /// stopped state before issuing the start. Returns a CLI exit code.
    /// </summary>
    internal static int RestartService()
    {
        // Requires elevation, then stops the service, waits for it to stop, and starts it again.
        if (!EnsureAdmin())
            return 1;

        AnsiConsole.MarkupLine("Restarting [bold]CalvoRia[/]...");
        // The stop result is not checked; the polling below decides whether the stop took effect.
        RunScCommand("stop");
        // Polls every 500 ms, up to 30 times, for a total of about 15 seconds.
        for (int waited = 0; waited < 15_000; waited += 500)
        {
            var state = QueryServiceStatus();
            // The loop also ends early on "Not installed". The check below then fails, because
            // only "Stopped" lets the start go ahead.
            if (state is "Stopped" or "Not installed") break;
            System.Threading.Thread.Sleep(500);
        }
        // The state is queried once more, because the loop can also end by running out of time.
        if (QueryServiceStatus() != "Stopped")
        {
            AnsiConsole.MarkupLine("[red]Service did not stop within 15 seconds.[/]");
            return 1;
        }
        if (RunScCommand("start"))
        {
            AnsiConsole.MarkupLine("[green]Service restarted successfully.[/]");
            return 0;
        }
        AnsiConsole.MarkupLine("[red]Failed to start service.[/]");
        return 1;
    }

    // =========================================================================
    // Admin / Service Helpers
    // =========================================================================

    internal static bool IsAdministrator()
    {
        // The WindowsIdentity / WindowsPrincipal APIs below are only available on Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On other platforms this reports false, so every command that calls EnsureAdmin
            // returns 1 there.
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // The check uses the current process token, so a non-elevated session of an administrator
        // account reports false.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal static bool EnsureAdmin()
    {
        // Prints the elevation message and returns false; callers turn that into exit code 1.
        if (!IsAdministrator())
        {
            AnsiConsole.MarkupLine("[red]Error:[/] This command requires administrator privileges.");
            AnsiConsole.MarkupLine("Please run this tool from an elevated (Administrator) command prompt.");
            return false;
        }
        return true;
    }

    internal static string QueryServiceStatus()
    {
        // CalvoRia is Windows-only; return a platform message on non-Windows hosts.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // This string is shown as the status on non-Windows hosts and matches neither
            // "Running" nor "Stopped".
            return "N/A (non-Windows)";
        }

        try
        {
            // Output is redirected so the text can be searched for the state name.
            var psi = new ProcessStartInfo("sc.exe", "query CalvoRia")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // Any non-zero exit from sc.exe is reported as Not installed, whatever its cause.
            if (p.ExitCode != 0)
                return "Not installed";
            // The checks run in order and the first state word found wins.
            if (output.Contains("RUNNING")) return "Running";
            if (output.Contains("STOPPED")) return "Stopped";
            if (output.Contains("PAUSED")) return "Paused";
            return "Unknown";
        }
        catch
        {
            // Failure to start sc.exe at all is reported as a separate state.
            return "Unable to query";
        }
    }

    internal static bool RunScCommand(string command)
    {
        try
        {
            // The command word is placed before the service name, for example "stop" or "start".
            var psi = new ProcessStartInfo("sc.exe", $"{command} CalvoRia")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            // Only standard output is read and shown when the command fails; a zero exit code
            // counts as success.
            string stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            if (p.ExitCode != 0)
            {
                AnsiConsole.MarkupLine($"  [yellow]sc {command}:[/] {Markup.Escape(stdout.Trim())}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"  [red]Error:[/] {Markup.Escape(ex.Message)}");
            return false;
        }
    }

    // =========================================================================
    // Port Helpers
    // =========================================================================

    internal static bool ValidatePort(string raw, out int port)
    {
        // Range check. "0" and "70000" fail, while "80" passes with the well-known-range warning.
        if (!int.TryParse(raw, out port) || port < 1 || port > 65535)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] '{Markup.Escape(raw)}' is not a valid port number (1-65535).");
            return false;
        }

        if (port < 1024)
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] Port {port} is in the well-known range (<1024) and may require elevated privileges.");
        }

        // A port already in use only warns, so the value is still accepted.
        if (!IsPortAvailable(port))
        {
            AnsiConsole.MarkupLine($"[yellow]Warning:[/] Port {port} appears to be in use by another application.");
        }

        return true;
    }

    internal static bool IsPortAvailable(int port)
    {
        try
        {
            // Looks at active TCP listeners on every local address, so a listener on any interface
            // counts as in use.
            var listeners = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties()
                .GetActiveTcpListeners();
            return !listeners.Any(ep => ep.Port == port);
        }
        catch
        {
            // If the listener list cannot be read, the port is assumed free, so only a real match
            // produces the warning.
            return true;
        }
    }

    private static int GetCurrentPort(ref string productDataDir, ref string configOverridePath)
    {
        // Falls back to 7080 when no URL is found or it does not parse as an absolute URI; a URL
        // written without a port yields the scheme's default port, for example 80 for http.
        var listenUrl = ExtractListenUrl(ref productDataDir, ref configOverridePath);
        if (Uri.TryCreate(listenUrl, UriKind.Absolute, out var uri))
            return uri.Port;
        return 7080;
    }

    private static string ExtractListenUrl(ref string productDataDir, ref string configOverridePath)
    {
        // The override file is checked first, then appsettings.json one folder above the tool's
        // base directory, then a built-in default.
        if (File.Exists(configOverridePath))
        {
            var url = TryExtractKestrelUrl(configOverridePath);
            if (url != null)
                return url;
        }

        // The base settings file is expected in the parent of the tool's own directory.
        var fallbackConfig = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "appsettings.json"));
        if (File.Exists(fallbackConfig))
        {
            var url = TryExtractKestrelUrl(fallbackConfig);
            if (url != null)
                return url;
        }

        return "http://127.0.0.1:7080";
    }

    internal static string? TryExtractKestrelUrl(string filePath)
    {
        try
        {
            // Any missing level, a non-string Url, or unreadable JSON ends in null through the
            // catch, so the caller moves on to the next source.
            return JsonNode.Parse(File.ReadAllText(filePath))?["Kestrel"]?["Endpoints"]?["Http"]?["Url"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    private static void SetHttpPort(int port, ref string productDataDir, ref string configOverridePath)
    {
        var root = LoadOrCreateEnvironmentConfig(ref productDataDir, ref configOverridePath);

        // Only touch Kestrel.Endpoints.Http.Url, preserve everything else
        var kestrel = root["Kestrel"] as JsonObject ?? (root["Kestrel"] = new JsonObject()) as JsonObject;
        var endpoints = kestrel!["Endpoints"] as JsonObject ?? (kestrel["Endpoints"] = new JsonObject()) as JsonObject;
        var http = endpoints!["Http"] as JsonObject ?? (endpoints["Http"] = new JsonObject()) as JsonObject;

        // The URL always binds the loopback address, whatever host the file held before.
        http!["Url"] = $"http://127.0.0.1:{port}";

        SaveEnvironmentConfig(root, ref productDataDir, ref configOverridePath);
    }

    internal static void WriteShortcutUrl(int httpPort)
    {
        // Both the machine-wide and the per-user Start Menu locations are checked.
        string[] shortcutPaths =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Northwind Software", "Soltevik", "Open Soltevik.url"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Northwind Software", "Soltevik", "Open Soltevik.url"),
        ];

        foreach (var shortcutPath in shortcutPaths)
        {
            if (File.Exists(shortcutPath))
            {
                try
                {
                    // Overwrites the whole shortcut file with a minimal Internet shortcut, using
                    // CRLF line endings, that points at the new port.
                    File.WriteAllText(shortcutPath,
                        $"[InternetShortcut]\r\nURL=http://localhost:{httpPort}\r\n");
                    AnsiConsole.MarkupLine($"  [green]Start Menu shortcut updated to http://localhost:{httpPort}[/]");
                }
                catch (Exception ex)
                {
                    // A failed write only warns, so the port change itself still counts as done.
                    AnsiConsole.MarkupLine($"  [yellow]Warning:[/] Could not update shortcut at {Markup.Escape(shortcutPath)}: {Markup.Escape(ex.Message)}");
                }
            }
        }
    }

    // =========================================================================
    // Config File Helpers (JSON manipulation)
    // =========================================================================

    private static void EnsureProductDataDir(ref string productDataDir)
    {
        // CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(productDataDir))
            Directory.CreateDirectory(productDataDir);
    }

    private static JsonObject LoadOrCreateEnvironmentConfig(ref string productDataDir, ref string configOverridePath)
    {
        if (File.Exists(configOverridePath))
        {
            try
            {
                // A root that is not a JSON object, or text that does not parse, is treated as
                // empty. The next save then replaces the file with only the keys set in that run.
                return JsonNode.Parse(File.ReadAllText(configOverridePath)) as JsonObject ?? new JsonObject();
            }
            catch
            {
                return new JsonObject();
            }
        }
        return new JsonObject();
    }

    private static void SaveEnvironmentConfig(JsonObject root, ref string productDataDir, ref string configOverridePath)
    {
        EnsureProductDataDir(ref productDataDir);
        // The whole file is rewritten with indentation; the directory is created first, in case it
        // was removed after startup.
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(configOverridePath, root.ToJsonString(options));
    }

    internal static void SetNestedValue(JsonObject root, string keyPath, string value)
    {
        // "Fdms:DeviceId" splits into ["Fdms", "DeviceId"]. Every segment but the last is walked
        // or created as an object, replacing any non-object found there.
        var parts = keyPath.Split(':');
        var current = root;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (current[parts[i]] is not JsonObject child)
            {
                child = new JsonObject();
                current[parts[i]] = child;
            }
            current = child;
        }

        // The last segment is assigned, overwriting any existing value of any type.
        current[parts[^1]] = JsonValue.Create(value);
    }

    /// <summary>
    /// The integer overload mirrors the string one so that values such as DeviceId are stored as
    /// JSON numbers and not as quoted text.
    /// </summary>
    internal static void SetNestedValue(JsonObject root, string keyPath, int value)
    {
        var parts = keyPath.Split(':');
        var current = root;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (current[parts[i]] is not JsonObject child)
            {
                child = new JsonObject();
                current[parts[i]] = child;
            }
            current = child;
        }

        current[parts[^1]] = JsonValue.Create(value);
    }

    private static string? GetConfigValue(string keyPath, ref string productDataDir, ref string configOverridePath)
    {
        // A missing file, unreadable JSON, or a missing key all give null, which callers treat as
        // not set.
        if (!File.Exists(configOverridePath)) return null;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(configOverridePath));
            return GetNestedValue(root, keyPath);
        }
        catch
        {
            return null;
        }
    }

    private static string? GetConfigValueFromEffective(string keyPath, ref string productDataDir, ref string configOverridePath)
    {
        // The override file wins; the base file is read only when the override has no value for
        // this key.
        var overrideVal = GetConfigValue(keyPath, ref productDataDir, ref configOverridePath);
        if (overrideVal != null) return overrideVal;

        // Also try appsettings.json (base)
        var baseConfig = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "appsettings.json"));
        // The base file path is the same one the port lookup uses.
        if (!File.Exists(baseConfig)) return null;

        try
        {
            var root = JsonNode.Parse(File.ReadAllText(baseConfig));
            return GetNestedValue(root, keyPath);
        }
        catch
        {
            return null;
        }
    }

    internal static string? GetNestedValue(JsonNode? node, string keyPath)
    {
        // Walks one colon-separated segment at a time and stops with null at the first missing
        // segment.
        if (node == null) return null;
        var parts = keyPath.Split(':');
        JsonNode? current = node;
        foreach (var part in parts)
        {
            current = current?[part];
            if (current == null) return null;
        }
        // Non-string values come back as JSON text. For example, true becomes "true" and 42
        // becomes "42".
        if (current is JsonValue jsonValue && jsonValue.GetValueKind() != JsonValueKind.String)
            return jsonValue.ToJsonString();
        return current?.GetValue<string>();
    }

    // =========================================================================
    // Endpoint Probing
    // =========================================================================

    internal static (bool Success, string? Output) ProbeHttpEndpoint(string url)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            };
            using var http = new HttpClient(handler);
            // A timeout appears as TaskCanceledException, which is reported as "Timed out after
            // 5s".
            http.Timeout = TimeSpan.FromSeconds(5);
            var response = http.GetAsync(url).GetAwaiter().GetResult();
            // Any HTTP response counts as reachable, including 404 or 500. Only transport errors
            // and timeouts count as failures.
            return (true, $"HTTP {(int)response.StatusCode} {response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return (false, ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, "Timed out after 5s");
        }
        catch (Exception ex)
        {
            // Other errors, such as a malformed URL, are reported with their message and do not
            // end the probe run.
            return (false, ex.Message);
        }
    }

    // =========================================================================
    // Formatting Helpers
    // =========================================================================

    internal static string GetEnvironmentName()
    {
        // The ASP.NET Core variable wins over the generic .NET one. With neither set, the tool
        // behaves as Production and requires elevation.
        return Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
    }

    internal static string FormatValue(string? value)
    {
        // Empty and null both show as not set, and other values are escaped so brackets in them
        // are not read as markup.
        return string.IsNullOrEmpty(value) ? "[grey](not set)[/]" : $"[blue]{Markup.Escape(value)}[/]";
    }
}
