/*
 * Tests the Sage bridge status service, the verdict built from its capture, and the status page
 * against the running bridge from BridgeFixture. CaptureRunningAsync reads the config through the
 * status service, then queries the bridge's health and version with a chosen URL and secret and
 * marks the service Running. Verdict tests then vary the secret, the URL or the captured fields
 * through record copies. SageBridgeVerdict.Build turns a capture into ordered concerns and a
 * headline, and the page test renders the same data through bUnit.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts;
using Telvonex.SagePastel.Bridge.Host.Hosting;
using Telvonex.SagePastel.Bridge.Web;
using Telvonex.SagePastel.Bridge.Web.Components;

namespace Sage.Tests;

/// <summary>The bridge status page and its verdict, from the stand-in bridge's own answers.</summary>
public sealed class BridgeStatusTests(BridgeFixture bridge) : IClassFixture<BridgeFixture>
{
    private static IPastelBridgeClient Client(string url, string secret)
    {
        // Each request carries the secret in the bridge's secret header, and the five-second
        // timeout bounds the wait when nothing is listening.
        var http = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Add(BridgeRoutes.SecretHeader, secret);
        return new PastelBridgeClient(http);
    }

    /// <summary>What the status service reads on this machine, then — as the service does while the Windows service
    /// is Running — the bridge's health and version answers.</summary>
    private async Task<SageBridgeCapture> CaptureRunningAsync(IPastelBridgeClient client)
    {
        using var services = new ServiceCollection()
            .AddSageBridgeStatusPage(o => { o.ConfigPath = bridge.ConfigPath; o.HostBridgeUrl = () => bridge.Url; })
            .BuildServiceProvider();
        var capture = await services.GetRequiredService<SageBridgeStatusService>().CaptureAsync();

        var health = await client.GetHealthAsync();
        var version = await client.GetVersionAsync();
        // A failed health call keeps only its description; a version failure with code
        // Sage.Unauthorized sets only the unauthorized flag, and any other version failure keeps
        // its description.
        var live = new BridgeLiveStatus(
            health.IsError ? null : health.Value, health.IsError ? health.FirstError.Description : null,
            version.IsError ? null : version.Value, version.IsError && version.FirstError.Code == "Sage.Unauthorized",
            version.IsError && version.FirstError.Code != "Sage.Unauthorized" ? version.FirstError.Description : null);
        // Running is set here because the capture alone reports Unknown, and a verdict for a
        // stopped service ignores live answers.
        return capture with { Service = BridgeServiceState.Running, Live = live };
    }

    [Fact]
    public async Task On_Linux_the_capture_reads_the_config_but_never_asks_the_bridge()
    {
        // No HostBridgeUrl is set, so the capture leaves Service Unknown and Live null and never
        // calls the registered client.
        using var services = new ServiceCollection()
            .AddSingleton(Client(bridge.Url, BridgeFixture.Secret))
            .AddSageBridgeStatusPage(o => o.ConfigPath = bridge.ConfigPath)
            .BuildServiceProvider();
        var capture = await services.GetRequiredService<SageBridgeStatusService>().CaptureAsync();

        Assert.Equal(BridgeServiceState.Unknown, capture.Service);
        Assert.Null(capture.Live);
        Assert.Empty(capture.ConfigReading.ValidationErrors);
        // The fixture wrote its secret wrapped, and EvolutionPassword is absent from the config,
        // so it reads as Missing.
        Assert.Equal(SecretState.Encrypted, capture.ConfigReading.Secrets.Single(s => s.Name == "SharedSecret").State);
        Assert.Equal(SecretState.Missing, capture.ConfigReading.Secrets.Single(s => s.Name == "EvolutionPassword").State);
    }

    [Fact]
    public async Task Live_bridge_with_the_right_secret_warns_only_of_the_Sage_licence()
    {
        var capture = await CaptureRunningAsync(Client(bridge.Url, BridgeFixture.Secret));
        Assert.Equal("ok", capture.Live!.Health!.Status);
        Assert.False(capture.Live.Health.SdkLicenceValid);
        // The currencies come back as USD then ZAR, matching the ledger's customers.
        Assert.Equal(["USD", "ZAR"], capture.Live.Health.Currencies);
        Assert.NotEmpty(capture.Live.Version!.BridgeVersion);

        var verdict = SageBridgeVerdict.Build(capture);
        // The licence warning is the only concern, so the headline counts one.
        Assert.Equal("1 THING NEEDS ATTENTION", verdict.Headline);
        var concern = Assert.Single(verdict.Concerns);
        Assert.Equal((ConcernLevel.Warning, BridgeFixture.Licence), (concern.Level, concern.Summary));
        Assert.EndsWith("--licence", concern.Fix!.Command);
    }

    [Fact]
    public async Task Wrong_secret_is_a_problem_pointing_at_Syncs_settings()
    {
        // The wrong secret gives an unauthorized problem first, and the licence warning still
        // follows because the health call answered.
        var verdict = SageBridgeVerdict.Build(await CaptureRunningAsync(Client(bridge.Url, "not-the-secret")));
        Assert.Equal([ConcernLevel.Problem, ConcernLevel.Warning], verdict.Concerns.Select(c => c.Level));
        var concern = verdict.Concerns[0];
        Assert.Contains("shared secret does not match", concern.Summary);
        Assert.Equal(BridgeFixture.Licence, verdict.Concerns[1].Summary);
        Assert.Equal(SageBridgeVerdict.SyncErpPage, concern.Fix!.Href);
    }

    [Fact]
    public async Task Bridge_down_is_a_problem_with_the_wizards_check_mode()
    {
        // A port fresh from FreePort has nothing listening, so the health call fails.
        var verdict = SageBridgeVerdict.Build(await CaptureRunningAsync(Client($"http://127.0.0.1:{BridgeFixture.FreePort()}/", BridgeFixture.Secret)));
        Assert.True(verdict.HasProblem);
        var concern = verdict.Concerns[0];
        Assert.Contains("did not answer its health check", concern.Summary);
        Assert.EndsWith("--dry-run", concern.Fix!.Command);
    }

    [Fact]
    public async Task Stopped_service_ignores_live_answers_and_problems_come_first()
    {
        // Starts from a wrong-secret capture to show that a Stopped service drops the
        // shared-secret problem along with the other live answers.
        var capture = await CaptureRunningAsync(Client(bridge.Url, "not-the-secret"));
        var plain = capture.ConfigReading with
        {
            Secrets = [new SecretField("SdkLicenceKey1", "Sage SDK licence key 1", SecretState.PlainText)],
            ValidationErrors = ["Pastel.Funds[ABC]", "Listen.Url"],
        };
        // Four concerns are expected: the stopped service and the two validation errors as
        // problems, then the plain-text licence key as a warning, with problems sorted first.
        var verdict = SageBridgeVerdict.Build(capture with { Service = BridgeServiceState.Stopped, ConfigReading = plain });

        Assert.Equal("4 THINGS NEED ATTENTION", verdict.Headline);
        Assert.Equal([ConcernLevel.Problem, ConcernLevel.Problem, ConcernLevel.Problem, ConcernLevel.Warning], verdict.Concerns.Select(c => c.Level));
        Assert.Equal("Start-Service TelvonexPastelBridge", verdict.Concerns[0].Fix!.Command);
        Assert.EndsWith("--funds", verdict.Concerns[2].Fix!.Command);
        Assert.EndsWith("--licence", verdict.Concerns[3].Fix!.Command);
        Assert.DoesNotContain(verdict.Concerns, c => c.Summary.Contains("shared secret"));
    }

    [Fact]
    public async Task Sync_url_on_another_port_is_a_problem_but_another_loopback_name_is_not()
    {
        var capture = await CaptureRunningAsync(Client(bridge.Url, BridgeFixture.Secret));
        var localhost = bridge.Url.Replace("127.0.0.1", "localhost");
        Assert.Equal([BridgeFixture.Licence], SageBridgeVerdict.Build(capture with { SyncBridgeUrl = localhost }).Concerns.Select(c => c.Summary));
        var other = SageBridgeVerdict.Build(capture with { SyncBridgeUrl = "http://127.0.0.1:1/" });
        Assert.Equal(2, other.Concerns.Count);
        Assert.Contains("Sync calls the bridge at http://127.0.0.1:1/", other.Concerns[0].Summary);
    }

    [Fact]
    public void Page_renders_the_capture_and_switches_tabs_on_click()
    {
        // A second config with a plain-text secret goes in its own subdirectory, leaving the
        // fixture's config untouched.
        var path = Path.Combine(bridge.Dir, "plain-config", "bridge-config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        BridgeFixture.WriteConfig(path, bridge.Url, "plain-secret");

        using var ctx = new BunitContext();
        ctx.Services.AddSageBridgeStatusPage(o => { o.ConfigPath = path; o.HostBridgeUrl = () => bridge.Url; });
        var cut = ctx.Render<SageBridgeStatusPage>(p => p.Add(x => x.Embedded, true));

        // The page captures asynchronously, so the assertion is retried for up to ten seconds
        // until the headline renders.
        cut.WaitForAssertion(() => Assert.Contains("1 THING NEEDS ATTENTION", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("The shared secret is stored in plain text", cut.Find("[role=alert]").TextContent);
        Assert.Contains("cannot tell", cut.Markup);
        Assert.Contains("not checked", cut.Markup);

        // The third tab lists the secrets: the plain-text shared secret, the licence key label,
        // and fields with no value shown as not set.
        cut.FindAll("button[role=tab]")[2].Click();
        var secrets = cut.Find("[role=tabpanel]").TextContent;
        Assert.Contains("plain text", secrets);
        Assert.Contains("Sage SDK licence key 1", secrets);
        Assert.Contains("not set", secrets);
    }
}
