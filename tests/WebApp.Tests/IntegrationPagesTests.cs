/*
 * Exercises the web app's status, integration and configuration pages against one running host
 * shared through WebAppHost. Routing and prerendered HTML are checked over HTTP, and page actions
 * by rendering the components in bUnit. Context builds a bUnit context whose services fall back to
 * a scope of the running app, so each component works with the app's real configuration,
 * repositories and services. Get resolves from that same scope, so a test reads back exactly what
 * the component wrote. Dispose releases the scope and the context after each test. Settings saved
 * here stay in the shared host.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Bunit;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.WebApp.Components.Features.Configuration;
using CalvoRia.WebApp.Components.Pages.Configuration;
using CalvoRia.WebApp.Components.Pages.Status;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.Modules.EInvoicing.Link;
using CalvoRia.Modules.EInvoicing.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.GalviTia.Core.Aggregation;

namespace WebApp.Tests;

/// <summary>
/// The status, integration and configuration pages: over HTTP for routing and prerendered content, and as
/// components (bUnit) on the running app's services for their actions.
/// </summary>
public sealed class IntegrationPagesTests(WebAppHost host) : IClassFixture<WebAppHost>, IDisposable
{
    /// <summary>
    /// A scope per test instance; xUnit creates a new instance for every test.
    /// </summary>
    private readonly IServiceScope _scope = host.App.Services.CreateScope();
    private BunitContext? _ctx;

    private BunitContext Context(Action<IServiceCollection>? services = null)
    {
        // Only the most recently created context is kept, and that is the one Dispose releases.
        _ctx = new BunitContext();
        services?.Invoke(_ctx.Services);
        // In Loose mode, JS calls with no setup return default values; confirm is set up to return
        // true so confirmation prompts are accepted.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        // Added after the caller's registrations, so services passed in are found before the app's
        // scope.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        // Renders the components as interactive Server components.
        _ctx.SetRendererInfo(new RendererInfo("Server", isInteractive: true));
        return _ctx;
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        _ctx?.Dispose();
        _scope.Dispose();
    }

    [Fact]
    public async Task Legacy_configuration_paths_redirect_to_the_integration_tabs_that_host_their_pages()
    {
        // Redirects are not followed, so the 302 status and its Location header can be read; the
        // client uses the host client's base address.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.Client.BaseAddress };
        (string Path, string Target, string Content)[] cases =
        [
            ("/configuration/fdms", "/integrations/zimra-fdms?tab=settings", "FDMS Configuration"),
            ("/configuration/erp", "/integrations/erp?tab=settings", "ERP Configuration"),
            ("/configuration/e-invoicing", "/integrations/e-invoicing?tab=connection", "Link status"),
            ("/configuration/distribution", "/integrations/soltevik?tab=settings", "Distribution Configuration"),
            ("/fiscal/device", "/integrations/zimra-fdms", "Fiscal Device"),
        ];
        foreach (var (path, target, content) in cases)
        {
            using var redirect = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            // EndsWith accepts the Location header whether it is absolute or relative.
            Assert.EndsWith(target, redirect.Headers.Location!.OriginalString);
            var page = await host.Client.GetStringAsync(target);
            Assert.Contains(content, page);
        }
        // An unknown integration id renders an error message, with its quotes HTML-encoded.
        Assert.Contains("No integration &#x27;nope&#x27;", await host.Client.GetStringAsync("/integrations/nope"));
    }

    [Fact]
    public async Task Hub_shows_the_running_erp_as_active_with_its_flows()
    {
        var registry = Get<IIntegrationRegistry>();
        // The registry reports Dalrofen as the active ERP in this host.
        Assert.Equal("dalrofen", registry.ActiveErp?.Id);

        var page = await host.Client.GetStringAsync("/integrations");
        // Slices the markup from the card's link to its closing article tag, so each assertion
        // looks inside a single card.
        string Card(string id)
        {
            var card = page[page.IndexOf($"<a href=\"/integrations/{id}\"")..];
            return card[..card.IndexOf("</article>")];
        }
        Assert.Contains("Receipts to Dalrofen", Card("dalrofen"));
        Assert.DoesNotContain("Not the active ERP", Card("dalrofen"));
        Assert.Contains("Not the active ERP", Card("sage-pastel"));
    }

    [Fact]
    public async Task Status_lists_each_dependency_and_refresh_runs_the_checks_again()
    {
        var aggregator = Get<DependencyStatusAggregator>();
        // The first snapshot gives a CheckedAt value to compare against after Refresh.
        var first = await aggregator.RunNowAsync();
        var cut = Context().Render<StatusPage>();
        // The app's own checker may publish a newer snapshot meanwhile; the page follows it.
        cut.WaitForAssertion(() =>
        {
            var snapshot = aggregator.Snapshot;
            Assert.All(snapshot.Dependencies, d => Assert.Contains(d.Name, cut.Markup));
            // One Check again button for each dependency that has fix actions.
            Assert.Equal(snapshot.Dependencies.Count(d => d.FixActions.Count > 0), cut.FindAll("button").Count(b => b.TextContent.Contains("Check again")));
        });

        cut.FindAll("button").First(b => b.TextContent.Contains("Refresh")).Click();
        // Refresh must produce a later CheckedAt before the page is expected to show it as local
        // HH:mm:ss.
        cut.WaitForAssertion(() => Assert.True(aggregator.Snapshot.CheckedAt > first.CheckedAt));
        cut.WaitForAssertion(() => Assert.Contains("Last refresh: " + aggregator.Snapshot.CheckedAt.ToLocalTime().ToString("HH:mm:ss"), cut.Markup));
    }

    [Fact]
    public void Fdms_certificate_panel_refuses_a_file_that_is_no_pfx_and_installs_a_password_protected_device_pfx()
    {
        var cut = Context().Render<FdmsConfiguration>();
        cut.WaitForAssertion(() => Assert.Contains("Upload PFX Certificate", cut.Markup));

        // A text file named .pfx cannot be opened with the default password, and the panel reports
        // that.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("not a certificate", "device.pfx"));
        cut.WaitForAssertion(() => Assert.Contains("could not be opened with the default password", cut.Markup));
        // Cancel returns the panel to its upload input, which the second upload uses.
        cut.FindAll("button").First(b => b.TextContent == "Cancel").Click();

        using var rsa = RSA.Create(2048);
        // A fresh self-signed certificate. The device id 12345 asserted below is the last segment
        // of its CN with the leading zeros dropped.
        using var cert = new CertificateRequest("CN=ZIMRA-SN-0001-0000012345", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        cut.WaitForAssertion(() => cut.FindComponent<InputFile>());
        // The certificate is exported with a password, so the panel asks for that password before
        // it can read the file.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(cert.Export(X509ContentType.Pfx, "device-pass"), "device.pfx"));
        cut.WaitForAssertion(() => cut.Find("[data-testid=cert-password-input]").Input("device-pass"));
        cut.FindAll("button").First(b => b.TextContent == "Unlock").Click();
        // Confirm & Save appears only after the unlock renders, so the click is retried inside
        // WaitForAssertion.
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Confirm & Save")).Click());
        try
        {
            var configuration = Get<IConfiguration>();
            cut.WaitForAssertion(() => Assert.Contains("Replace Certificate", cut.Markup));
            Assert.Equal(cert.Thumbprint, configuration["Fdms:DeviceCertificateThumbprint"]);
            Assert.True(File.Exists(configuration["Fdms:DeviceCertificateFilePath"]));
            Assert.Equal("12345", configuration["Fdms:DeviceId"]);

            // The PFX went into the store and its password was blanked: the panel and the fdms health check's
            // reader take the store entry, not the file.
            Assert.Equal("", configuration["Fdms:DeviceCertificatePassword"]);
            Assert.Contains("ZIMRA-SN-0001-0000012345", cut.Markup);
            Assert.Contains("Present", cut.Markup);
            // Reads the certificate back through the configuration tuple and LoadCertificate,
            // which must find the installed certificate with the same thumbprint.
            var (thumbprint, password, store, file) = Get<FdmsConfigurationService>().GetCertificateConfiguration();
            var read = Get<FdmsCertificateService>().LoadCertificate(thumbprint, password, store, file);
            Assert.False(read.IsError, read.IsError ? read.FirstError.Description : null);
            Assert.Equal(cert.Thumbprint, read.Value.Thumbprint);
        }
        finally
        {
            // Removes the certificate from the current user's My store however the assertions
            // ended.
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            my.RemoveRange(my.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false));
        }
    }

    [Fact]
    public async Task Fdms_settings_page_sets_the_vendor_and_tax_policy_that_fiscalising_reads()
    {
        var cut = Context().Render<FdmsConfiguration>();
        // Each setting is edited by clicking its row, typing in the dialog and saving, and the
        // table must show the new value before the next row is edited.
        foreach (var (name, value) in new[] { ("Vendor name", "Page Vendor (Pvt) Ltd"), ("Vendor TIN", "3000000003"), ("Unresolved tax policy", "2") })
        {
            cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains(name)).Click());
            cut.Find("dialog input").Input(value);
            cut.FindAll("dialog button").First(b => b.TextContent == "Save").Click();
            cut.WaitForAssertion(() => Assert.Contains(value, cut.Find("table").TextContent));
        }

        // Waits until the service reports the saved policy before reading the vendor fields.
        cut.WaitForAssertion(() => Assert.Equal("2", Get<FdmsConfigurationService>().GetFdmsConfiguration().Value.UnresolvedTaxPolicy));
        var config = Get<FdmsConfigurationService>().GetFdmsConfiguration().Value;
        Assert.Equal(("Page Vendor (Pvt) Ltd", "3000000003"), (config.VendorName, config.VendorTIN));
        // The doctor reports no unknown Fdms: keys, so every key the page wrote has a definition.
        Assert.DoesNotContain((await Get<IConfigurationDoctorService>().GetReportAsync()).UnknownKeys, k => k.Key.StartsWith("Fdms:"));
    }

    [Fact]
    public void Erp_settings_refuse_an_empty_required_value_and_test_the_saved_endpoint()
    {
        // A listener that is never accepted from; a TCP connect still succeeds against it, which
        // is what Test connection reports.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var cut = Context().Render<ErpConfiguration>();
        cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("gRPC Service URL")).Click());

        cut.Find("dialog input").Input("");
        cut.FindAll("dialog button").First(b => b.TextContent == "Save").Click();
        // An empty required value is refused inside the dialog, which stays open.
        Assert.Contains("gRPC Service URL is required.", cut.Find("dialog").TextContent);

        cut.Find("dialog input").Input(url);
        cut.FindAll("dialog button").First(b => b.TextContent == "Save").Click();
        // The saved URL reaches IConfiguration, and Test connection then uses it.
        cut.WaitForAssertion(() => Assert.Equal(url, Get<IConfiguration>()["ErpSettings:Dalrofen:GrpcServiceUrl"]));
        cut.WaitForAssertion(() => Assert.Contains(url, cut.Markup));

        cut.FindAll("button").First(b => b.TextContent.Contains("Test connection")).Click();
        cut.WaitForAssertion(() => Assert.Contains($"Dalrofen endpoint 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} accepts connections", cut.Markup));
    }

    [Fact]
    public async Task Erp_settings_refuse_a_provider_outside_the_allowed_values_and_audit_each_save()
    {
        const string key = "ErpSettings:ActiveProvider";
        var cut = Context().Render<ErpConfiguration>();
        void Save(string value)
        {
            cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("Active ERP Provider")).Click());
            cut.Find("dialog input").Input(value);
            cut.FindAll("dialog button").First(b => b.TextContent == "Save").Click();
        }

        Save("Oracle");
        // Oracle is not an allowed value, so nothing is written to the JSON store.
        cut.WaitForAssertion(() => Assert.Contains("Active ERP Provider must be one of: Dalrofen, Sage.", cut.Find("dialog").TextContent));
        Assert.Null(await Get<IJsonConfigService>().GetAsync(key));
        // Saving Sage and then Dalrofen ends on Dalrofen, which restores the provider the shared
        // host started with.
        foreach (var provider in (string[])["Sage", "Dalrofen"])
        {
            Save(provider);
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("dialog")));
            Assert.Equal(provider, Get<IConfiguration>()[key]);
        }

        var history = await Get<IConfigurationRepository>().GetAuditHistoryAsync(key);
        // Only the two accepted saves are audited; the refused save leaves no entry.
        Assert.Equal(2, history.Count);
        Assert.Contains(history, h => h.OldValue == null && h.NewValue == "Sage");
        Assert.Contains(history, h => h.OldValue == "Sage" && h.NewValue == "Dalrofen");
    }

    [Fact]
    public void E_invoicing_link_asks_for_the_activation_code_first()
    {
        // The page resolves these through IServiceProvider and its own scopes, which bUnit answers from its container.
        var cut = Context(s => s.AddSingleton(Get<IEInvoicingLinkService>()).AddSingleton(Get<EInvoicingFeedStatus>())).Render<EInvoicingConfiguration>();
        // Clicking Link with no activation code shows a toast, and the page stays unlinked.
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Link").Click());
        Assert.Contains(Get<ToastService>().Current, t => t.Message == "Enter the activation code first.");
        Assert.Contains("Not linked", cut.Markup);
    }

    [Fact]
    public void Distribution_toggle_switches_the_soltevik_channel_and_preflight_follows()
    {
        var cut = Context().Render<DistributionConfiguration>();
        cut.WaitForAssertion(() => Assert.Contains("Soltevik Distribution", cut.Markup));
        bool Offers(string label) => cut.FindAll("button").Any(b => b.TextContent.Trim() == label);
        // The starting state is read from which button is offered, so the test works whichever way
        // the channel starts.
        var enabled = Offers("Disable");
        cut.FindAll("button").First(b => b.TextContent.Trim() is "Enable" or "Disable").Click();
        cut.WaitForAssertion(() => Assert.True(Offers(enabled ? "Enable" : "Disable")));
        // The preflight warning appears exactly when the channel was enabled before the click and
        // is therefore disabled now.
        Assert.Equal(enabled, cut.Markup.Contains("No implemented distribution channels are enabled"));
    }

    [Fact]
    public async Task Doctor_lists_a_key_no_definition_knows_and_deletes_it_but_not_the_tenant_configuration()
    {
        // A tenant configuration is stored first so the test can check that the doctor leaves its
        // data key alone.
        await Get<ITenantConfigRepository>().UpsertAsync(new TenantConfig { ShortCode = "CAL" });
        // A key with no definition, which the doctor lists as unknown.
        await Get<IJsonConfigService>().SetAsync("Legacy:OldSetting", "stale", sensitive: false);
        var cut = Context().Render<ConfigDoctor>();
        cut.WaitForAssertion(() => Assert.Contains("Legacy:OldSetting", cut.Markup));

        // The first button in the key's row deletes it.
        cut.FindAll("tr").First(r => r.TextContent.Contains("Legacy:OldSetting")).QuerySelector("button")!.Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain("Legacy:OldSetting", cut.Markup));
        Assert.Null(await Get<IJsonConfigService>().GetAsync("Legacy:OldSetting"));
        Assert.DoesNotContain(TenantConfigConfigurationKeys.DataKey, cut.Markup);
        // The tenant configuration survives the deletion.
        Assert.Equal("CAL", (await Get<ITenantConfigRepository>().GetAsync())?.ShortCode);
    }
}
