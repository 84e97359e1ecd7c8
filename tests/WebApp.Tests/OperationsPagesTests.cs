/*
 * OperationsApp starts a tiny web app on a free loopback port that answers every request with 503.
 * It hands that address to a WebAppHost as its FDMS API URL through environment variables, which
 * are set only while the host starts. OperationsPagesTests renders the Blazor operations pages
 * with bUnit and resolves anything bUnit does not register from a scope of the running app, so the
 * pages read the app's real databases, Hangfire storage and configuration. Each test seeds data in
 * its own scope, renders a page, clicks its buttons and waits with WaitForAssertion, because the
 * pages load and act asynchronously. Tests that change the shared app's configuration put the old
 * value back in finally, since one OperationsApp serves the whole class.
 */
using System.Text;
using Bunit;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Components.Pages.Configuration;
using CalvoRia.WebApp.Components.Pages.Fiscalization;
using CalvoRia.WebApp.Components.Pages.Monitoring;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace WebApp.Tests;

/// <summary>The app (<see cref="WebAppHost"/>) with its ZIMRA URL pointed at a listener that answers 503 (ZIMRA down).</summary>
public sealed class OperationsApp : IAsyncLifetime
{
    /// <summary>
    /// The 503 gateway, built in InitializeAsync and disposed only after the host, so the app's
    /// target stays up while the app is still running.
    /// </summary>
    private WebApplication _zimra = null!;

    public WebAppHost Host { get; } = new();

    public async Task InitializeAsync()
    {
        // CreateSlimBuilder keeps the gateway to minimal services. Port 0 lets the OS choose a
        // free port, which is read back from Urls once the gateway has started.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _zimra = builder.Build();
        // Run adds terminal middleware, so every path and method gets an empty 503 and every FDMS
        // call from the app fails.
        _zimra.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Task.CompletedTask;
        });
        // The gateway must be started before Urls is read, because the real port exists only after
        // binding.
        await _zimra.StartAsync();
        // The double underscore in environment variable names becomes the ':' configuration
        // separator. The trailing slash makes relative request paths append to the base URL
        // instead of replacing its last segment.
        var settings = new Dictionary<string, string> { ["Fdms__ApiUrl"] = _zimra.Urls.First() + "/", ["Fdms__VendorName"] = "CalvoRia", ["Fdms__VendorTIN"] = "1000000001" };
        foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
        // The variables matter only while the host builds its configuration. Clearing them in
        // finally, whether startup succeeds or throws, keeps them from reaching other hosts built
        // later in the same process.
        try { await Host.InitializeAsync(); }
        finally { foreach (var key in settings.Keys) Environment.SetEnvironmentVariable(key, null); }
    }

    /// <summary>
    /// The host stops first so that no request it still sends reaches a gateway that has already
    /// been disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await _zimra.DisposeAsync();
    }
}

/// <summary>The operations pages rendered (bUnit) on the running app's own services, clicked as a user would.</summary>
public sealed class OperationsPagesTests(OperationsApp app) : IClassFixture<OperationsApp>
{
    /// <summary>
    /// Upper bound for each wait. WaitForAssertion returns as soon as the assertion passes, so fast
    /// runs are not slowed.
    /// </summary>
    private static readonly TimeSpan Slow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Each call creates a new bUnit context. Services that bUnit does not have fall back to a new
    /// scope of the running app, so scoped DbContexts are not shared with the test's seeding
    /// scopes. Loose mode returns defaults for JS calls that were not set up, instead of throwing.
    /// </summary>
    private BunitContext Ui()
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(app.Host.App.Services.CreateScope().ServiceProvider);
        return ui;
    }

    [Fact]
    public async Task Monitoring_dashboard_shows_the_open_fiscal_day_and_exports_a_file_through_the_browser()
    {
        // Today's local date, the same date the dashboard is later checked for in yyyy-MM-dd form.
        var day = FiscalDayWorkflow.Create(DateOnly.FromDateTime(DateTime.Today));
        // CalvoRia.Modules.Fiscalization records the opened day's date as its FDMS day id (FiscalDayOpenHandler).
        day.MarkOpen("FDMS-DEVICE", DateOnly.FromDateTime(DateTime.Today).ToString());
        // The scope is disposed before rendering, so the day is saved and visible to the page's
        // own context.
        using (var scope = app.Host.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FiscalizationDbContext>();
            db.FiscalDayWorkflows.Add(day);
            await db.SaveChangesAsync();
        }

        // A restart-bound setting changed since the start is announced on the dashboard.
        var qrUrl = FdmsConfigurationKeys.GetFullKey(FdmsConfigurationKeys.QrUrl);
        // Kept so the finally block can restore exactly what the app started with.
        var startedWith = app.Host.App.Configuration[qrUrl];
        app.Host.App.Configuration[qrUrl] = "http://127.0.0.1:9/receipts";
        try
        {
            using var ui = Ui();
            // The predicate accepts any arguments, so every call is recorded and its file name and
            // base64 content can be read below.
            var download = ui.JSInterop.SetupVoid("downloadFileFromBytes", _ => true);
            var cut = ui.Render<Dashboard>();
            // Waiting for the date first proves the data has loaded before the badges are queried.
            cut.WaitForAssertion(() => Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd"), cut.Markup), Slow);
            Assert.Contains(cut.FindAll(".axiom-badge"), badge => badge.TextContent == "Open");

            // Single fails if the export button is missing or appears more than once.
            cut.FindAll("button").Single(b => b.TextContent.Contains("Export to Excel")).Click();
            cut.WaitForAssertion(() => Assert.Single(download.Invocations), Slow);
            var invocation = download.VerifyInvoke("downloadFileFromBytes");
            var (file, content) = ((string)invocation.Arguments[0]!, (string)invocation.Arguments[1]!);
            Assert.EndsWith(".csv", file);
            // The page passes the file as base64. Decoded as UTF-8 CSV, it must contain a row that
            // counts exactly one fiscal day workflow, and this is the only test here that stores
            // one.
            Assert.Contains("\"Workflows\",\"FiscalDay total\",\"1\"", Encoding.UTF8.GetString(Convert.FromBase64String(content)));
            // The mocked JS call proves only that the page invoked it, so the served script is
            // also checked to define the function.
            Assert.Contains("window.downloadFileFromBytes", await app.Host.Client.GetStringAsync("/app.js"));
            Assert.Contains("Service Restart Required", cut.Markup);
        }
        finally
        {
            // Restored even when an assertion fails, because later tests share this app's
            // configuration.
            app.Host.App.Configuration[qrUrl] = startedWith;
        }
    }

    [Fact]
    public async Task Payments_search_lists_a_workflow_and_its_details_run_the_due_step_through_the_payments_module()
    {
        var workflow = PaymentWorkflow.Create("SOL-UI-0001", "{}", "UI-4711", 12.5m, "USD");
        using (var scope = app.Host.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PaymentsDbContext>();
            db.PaymentWorkflows.Add(workflow);
            await db.SaveChangesAsync();
        }

        // The server-rendered payments list is fetched over plain HTTP before the details page is
        // rendered with bUnit.
        Assert.Contains("UI-4711", await app.Host.Client.GetStringAsync("/payments"));

        using var ui = Ui();
        // The details page is opened for the workflow id assigned at creation.
        var cut = ui.Render<PaymentWorkflowDetails>(ps => ps.Add(p => p.WorkflowId, workflow.Id));
        cut.WaitForAssertion(() => Assert.Contains("SOL-UI-0001", cut.Markup), Slow);
        // Matches the exact label, so a near match does not count as the button.
        cut.FindAll("button").Single(b => b.TextContent == "Create ERP Receipt").Click();

        // No ERP knows account UI-4711 (or none is reachable): the step ran, failed, and the page offers a retry.
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("ERP Creation Failed", cut.Markup);
            Assert.Contains(cut.FindAll("button"), b => b.TextContent == "Retry");
        }, Slow);
        // This text would mean no module handled the step. Its absence shows the click reached the
        // payments module.
        Assert.DoesNotContain("No module offers", cut.Markup);
    }

    [Fact]
    public async Task Fiscal_device_refresh_button_is_a_real_button_that_reads_zimra_again()
    {
        using var ui = Ui();
        // The page looks its service up through the IServiceProvider it is given, which in bUnit is the test's own.
        ui.Services.AddScoped(_ => app.Host.App.Services.CreateScope().ServiceProvider.GetRequiredService<FdmsDeviceOverviewService>());
        var cut = ui.Render<FdmsDevice>();
        // The loading text disappears once the first device read has finished, and only then is
        // the refresh button looked up.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Reading device...", cut.Markup), Slow);

        var refresh = cut.FindAll("button").Single(b => b.TextContent == "Refresh from ZIMRA");
        refresh.Click();

        // Only a refresh asks ZIMRA for the device's configuration, and logs when it can't (the gateway here answers 503).
        const string refreshFailed = "Could not refresh configuration for device";
        // Polls the app's log endpoint up to 60 times, 500 ms apart (about 30 seconds), until the
        // refresh failure is logged.
        for (var i = 0; i < 60 && !(await app.Host.Client.GetStringAsync("/observability/logs?take=1000")).Contains(refreshFailed); i++)
            await Task.Delay(500);
        // Asserted again after the loop, so a timeout fails with the log contents in view.
        Assert.Contains(refreshFailed, await app.Host.Client.GetStringAsync("/observability/logs?take=1000"));
        // The page must also show the failure to the user, not just log it.
        cut.WaitForAssertion(() => Assert.Contains("ZIMRA could not be reached", cut.Markup), Slow);
    }

    [Fact]
    public void Schedules_list_every_recurring_job_and_run_pause_and_resume_one()
    {
        // The id of a recurring job the app registers, which the test runs, pauses and resumes.
        const string job = "payslip-data-purge";
        var storage = app.Host.App.Services.GetRequiredService<JobStorage>();
        // Opens a fresh storage connection on every call, so each check sees the current set of
        // recurring job ids.
        string[] Recurring() { using var c = storage.GetConnection(); return [.. Hangfire.Storage.StorageConnectionExtensions.GetRecurringJobs(c).Select(j => j.Id)]; }

        using var ui = Ui();
        var cut = ui.Render<JobManagement>();
        // Find throws until every recurring job has an item carrying its id, and WaitForAssertion
        // retries until it does or 30 seconds pass.
        cut.WaitForAssertion(() => Assert.All(Recurring(), id => cut.Find($"li[data-job='{id}']")), Slow);

        // Looks only inside the chosen job's item, so buttons with the same label on other jobs
        // are never clicked.
        AngleSharp.Dom.IElement Button(string text) => cut.Find($"li[data-job='{job}']").QuerySelectorAll("button").Single(b => b.TextContent == text);
        Button("Run now").Click();
        // Checked right away with no wait, so the click must have triggered the job before
        // returning, which sets LastJobId.
        using (var c = storage.GetConnection())
            Assert.NotNull(Hangfire.Storage.StorageConnectionExtensions.GetRecurringJobs(c, [job]).Single().LastJobId);

        Button("Pause").Click();
        // A paused job is expected to leave the recurring job list in storage, and its item then
        // offers Resume.
        cut.WaitForAssertion(() => Assert.DoesNotContain(job, Recurring()));
        cut.WaitForAssertion(() => Button("Resume"));

        Button("Resume").Click();
        // Resume must add the job back to storage.
        cut.WaitForAssertion(() => Assert.Contains(job, Recurring()));
    }
}
