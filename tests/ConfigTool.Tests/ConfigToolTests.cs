/*
 * Each test runs the config tool's Main in-process and checks three things: its exit code, the
 * text it wrote to a Spectre TestConsole, and the JSON override file it saved. Every test sets its
 * environment and console in the constructor and deletes its temp root in Dispose. Interactive
 * tests queue their answers on the console input before calling Run. The probe test starts a local
 * HttpListener that answers 204 and records which paths the tool requested.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Spectre.Console;
using Spectre.Console.Testing;

namespace ConfigTool.Tests;

/// <summary>
/// Runs calvoria-config's Main in-process. %ProgramData% and DataDirectory point into a temp
/// folder; the override file is where SyncWebApp reads it: {ProgramData}/Contoso Software/CalvoRia.
/// All tests sit in one class because they set process-wide environment variables.
/// </summary>
public sealed class ConfigToolTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own uniquely named temp
    /// root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("calvoria-config-").FullName;
    private readonly TestConsole _console = new();

    public ConfigToolTests()
    {
        Environment.SetEnvironmentVariable("ProgramData", _root);
        Environment.SetEnvironmentVariable("DataDirectory", Path.Combine(_root, "data"));
        // Development lets the editing commands run off Windows; the test that clears this
        // variable expects them to be refused.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        // A wide profile keeps long lines such as "Sage Bridge URL: …" from wrapping, which would
        // break the Contains checks.
        _console.Profile.Width = 250;
        // Output the tool writes through AnsiConsole then lands in _console.Output.
        AnsiConsole.Console = _console;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string OverridePath => Path.Combine(_root, "Contoso Software", "CalvoRia", "appsettings.Production.json");

    /// <summary>
    /// Each read parses the file again, so after a refused command it shows what is still on disk.
    /// </summary>
    private JsonNode Saved => JsonNode.Parse(File.ReadAllText(OverridePath))!;

    /// <summary>
    /// Returns Main's exit code: 0 on success and 1 on refusal in these tests.
    /// </summary>
    private static int Run(params string[] args) => Program.Main(args);

    private void WriteOverride(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OverridePath)!);
        File.WriteAllText(OverridePath, json);
    }

    [Fact]
    public void No_command_and_unknown_command_show_the_help()
    {
        Assert.Equal(0, Run());
        Assert.Equal(0, Run("frobnicate"));
        // Splitting on "Usage:" yields one more piece than there are matches, so 2 means the help
        // was printed once for each run.
        Assert.Equal(2, _console.Output.Split("Usage:").Length - 1);
        Assert.Contains("set-erp", _console.Output);
    }

    [Fact]
    public void Status_shows_the_effective_configuration_and_service_state()
    {
        WriteOverride("""
            { "Kestrel": { "Endpoints": { "Http": { "Url": "http://127.0.0.1:7443" } } },
              "ErpSettings": { "ActiveProvider": "Sage", "Sage": { "BridgeUrl": "http://127.0.0.1:5999" } },
              "Fdms": { "ApiUrl": "https://fdmsapitest.example", "DeviceId": 42 } }
            """);

        Assert.Equal(0, Run("status"));

        var output = _console.Output;
        Assert.Contains("Port: 7443", output);
        Assert.Contains("Sage Bridge URL: http://127.0.0.1:5999", output);
        Assert.Contains("https://fdmsapitest.example", output);
        Assert.Contains("42", output);
        // The expected service state assumes the tests run off Windows.
        Assert.Contains("N/A (non-Windows)", output);
    }

    [Fact]
    public void Status_without_an_override_shows_the_web_apps_default_port()
    {
        Assert.Equal(0, Run("status"));
        // No override file exists here, so the port shown is the web app's default.
        Assert.Contains("Port: 7080", _console.Output);
        Assert.Contains("not found", _console.Output);
    }

    [Fact]
    public void Set_port_saves_the_kestrel_url_and_refuses_out_of_range_ports()
    {
        Assert.Equal(0, Run("set-port", "7443"));
        Assert.Equal("http://127.0.0.1:7443", (string?)Saved["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);

        // Port 0 and port 70000 both fail, and the URL saved by the first call stays unchanged.
        Assert.Equal(1, Run("set-port", "0"));
        Assert.Equal(1, Run("set-port", "70000"));
        Assert.Equal("http://127.0.0.1:7443", (string?)Saved["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);
    }

    [Fact]
    public void Editing_commands_need_development_off_windows()
    {
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
        // Both variables are cleared so that neither one names Development; the tool must then
        // refuse before creating the override file.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", null);

        Assert.Equal(1, Run("set-port", "7443"));
        Assert.Contains("administrator privileges", _console.Output);
        Assert.False(File.Exists(OverridePath));
    }

    [Fact]
    public void Set_erp_saves_provider_and_endpoint_and_refuses_unknown_provider()
    {
        Assert.Equal(0, Run("set-erp", "Sage", "--endpoint", "http://127.0.0.1:5999"));
        Assert.Equal("Sage", (string?)Saved["ErpSettings"]!["ActiveProvider"]);
        Assert.Equal("http://127.0.0.1:5999", (string?)Saved["ErpSettings"]!["Sage"]!["BridgeUrl"]);

        // A missing provider argument is refused in the same way as an unknown one.
        Assert.Equal(1, Run("set-erp"));
        Assert.Equal(1, Run("set-erp", "Oracle"));
        Assert.Contains("Unknown provider 'Oracle'", _console.Output);
        Assert.Equal("Sage", (string?)Saved["ErpSettings"]!["ActiveProvider"]);
    }

    [Fact]
    public void Set_fdms_saves_a_known_key_in_its_own_casing()
    {
        WriteOverride("""{ "Fdms": { "ApiUrl": "https://old.example" } }""");

        // The key is given in lower case, yet it must be stored as "ApiUrl".
        Assert.Equal(0, Run("set-fdms", "apiurl", "https://fdmsapitest.example"));

        var fdms = Saved["Fdms"]!.AsObject();
        Assert.Equal("https://fdmsapitest.example", (string?)fdms["ApiUrl"]);
        // A single entry shows the existing key was replaced, not joined by a second lower-case
        // key.
        Assert.Single(fdms);
    }

    [Fact]
    public void Set_fdms_unknown_key_is_not_written_unless_confirmed()
    {
        // Answers "no" to the confirmation prompt for an unknown key, so nothing is saved and the
        // exit code is 1.
        _console.Input.PushTextWithEnter("n");

        Assert.Equal(1, Run("set-fdms", "NotAKey", "x"));
        Assert.Contains("is not a known FDMS key", _console.Output);
        Assert.False(File.Exists(OverridePath));
    }

    [Fact]
    public void Setup_saves_the_answers_from_a_script()
    {
        // The pushed keys are consumed in prompt order, so adding or reordering a prompt in setup
        // shifts every later answer.
        _console.Interactive();
        _console.Input.PushTextWithEnter("y");          // Configure HTTP port?
        _console.Input.PushTextWithEnter("7444");       // Port
        _console.Input.PushKey(ConsoleKey.DownArrow);   // ERP provider: Dalrofen -> Sage
        _console.Input.PushKey(ConsoleKey.Enter);
        _console.Input.PushKey(ConsoleKey.Enter);       // Sage Bridge URL: keep the default
        _console.Input.PushTextWithEnter("y");          // Configure FDMS settings?
        _console.Input.PushKey(ConsoleKey.Enter);       // FDMS environment: Test
        _console.Input.PushTextWithEnter("https://fdmsapitest.example");
        _console.Input.PushTextWithEnter("42");         // Device ID

        Assert.Equal(0, Run("setup"));

        var saved = Saved;
        Assert.Equal("http://127.0.0.1:7444", (string?)saved["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);
        Assert.Equal("Sage", (string?)saved["ErpSettings"]!["ActiveProvider"]);
        // The Sage default that was kept by pressing Enter.
        Assert.Equal("http://127.0.0.1:5701", (string?)saved["ErpSettings"]!["Sage"]!["BridgeUrl"]);
        Assert.Equal("Test", (string?)saved["Fdms"]!["Environment"]);
        Assert.Equal("https://fdmsapitest.example", (string?)saved["Fdms"]!["ApiUrl"]);
        // DeviceId is stored as a JSON number, not a string.
        Assert.Equal(42, (int)saved["Fdms"]!["DeviceId"]!);
    }

    [Fact]
    public void Test_probes_the_erp_endpoint_and_the_fdms_url()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var paths = new ConcurrentQueue<string>();
        // Serves requests until the listener stops: it records each path and replies 204 with no
        // body.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                paths.Enqueue(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
        });
        // Both URLs point at the local listener; the ERP entry is read from the block named by
        // ActiveProvider.
        WriteOverride($$"""
            { "ErpSettings": { "ActiveProvider": "Dalrofen", "Dalrofen": { "GrpcServiceUrl": "http://127.0.0.1:{{port}}/erp" } },
              "Fdms": { "ApiUrl": "http://127.0.0.1:{{port}}/fdms" } }
            """);

        Assert.Equal(0, Run("test"));

        // The ERP endpoint is expected to be probed before the FDMS URL.
        Assert.Equal(new[] { "/erp", "/fdms" }, paths);
        var output = _console.Output;
        Assert.Contains("Dalrofen gRPC", output);
        Assert.Contains("FDMS API", output);
        // One "HTTP 204 NoContent" line for each of the two probes.
        Assert.Equal(2, output.Split("HTTP 204 NoContent").Length - 1);
    }

    [Fact]
    public void Install_cert_and_restart_refuse_off_windows()
    {
        var pfx = Path.Combine(_root, "device.pfx");
        // Three arbitrary bytes: the command is expected to refuse before any certificate is
        // installed.
        File.WriteAllBytes(pfx, [1, 2, 3]);

        Assert.Equal(1, Run("install-cert", pfx));
        Assert.Equal(1, Run("restart"));
        Assert.Equal(2, _console.Output.Split("requires administrator privileges").Length - 1);
        // No certificates folder may appear under DataDirectory after the refusal.
        Assert.False(Directory.Exists(Path.Combine(_root, "data", "certificates")));
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port; stopping the probe frees that port for
        // the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
