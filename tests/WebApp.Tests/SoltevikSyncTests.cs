/*
 * Starts the platform and ERP servers on free loopback ports and passes their URLs to a
 * fiscalisation-off WebAppHost through environment variables, which are set only while it starts.
 * The ERP ledger holds two accounts and one billing period for last month. Tests run jobs directly
 * through RunAsync, poll with EventuallyAsync, then read the platform server's in-memory state.
 * The order matters: account and bill data reach the platform only after a status push has run.
 */
using CalvoRia.Modules.Payments.Jobs;
using CalvoRia.Modules.Statements.Jobs;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using DalrofenErp;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoltevikPlatform;

namespace WebApp.Tests;

/// <summary>
/// The app (<see cref="WebAppHost"/>) against the Soltevik and Dalrofen stand-ins, recording its heartbeat every second.
/// Sync Status Push is off in its schedule, so it runs only when a test runs it.
/// </summary>
public sealed class SoltevikSyncTests : IAsyncLifetime
{
    /// <summary>
    /// Computed once per test class load. The period key below is the year times 100 plus the
    /// month, so month 3 of year Y becomes Y*100+3.
    /// </summary>
    private static readonly DateTime LastMonth = DateTime.UtcNow.Date.AddMonths(-1);
    /// <summary>
    /// Fiscalisation is off, so no device certificate is created and no manual operation is
    /// registered.
    /// </summary>
    private readonly WebAppHost _host = new(fiscalisation: false);
    private WebApplication _soltevik = null!, _dalrofen = null!;

    /// <summary>
    /// The platform server's own singleton state, read after the jobs have run to see what the app
    /// sent.
    /// </summary>
    private Platform Platform => _soltevik.Services.GetRequiredService<Platform>();

    public async Task InitializeAsync()
    {
        // The client id and secret match the values given to the app below, so the app's calls
        // authenticate.
        _soltevik = SoltevikPlatformServer.Build(["--urls", "http://127.0.0.1:0", "--Platform:ClientId", "engine", "--Platform:ClientSecret", "s3cret",
            "--Platform:Tenant:ShortCode", "HRE", "--Platform:Releases:stable:ApprovedVersion", "9.0.0"]);
        // Two accounts, one with a balance of 120 and one with zero, plus a single billing period
        // for last month.
        _dalrofen = DalrofenErpServer.Build(["--urls", "http://127.0.0.1:0"], new LedgerSeed
        {
            Accounts = [new AccountSeed("1001", "A. Moyo", "USD", 120m), new AccountSeed("1002", "B. Ncube", "USD", 0m)],
            BillingPeriods = [new PeriodSeed(LastMonth.Year * 100 + LastMonth.Month, "01")],
        });
        // Both servers must be running before their bound URLs are read.
        await Task.WhenAll(_soltevik.StartAsync(), _dalrofen.StartAsync());
        // A one-second heartbeat lets the job host show as online quickly. Status push is disabled
        // so it runs only when a test calls it, and the platform channel is enabled for statement
        // distribution.
        var settings = new Dictionary<string, string>
        {
            ["Soltevik__ApiUrl"] = _soltevik.Urls.First(), ["Soltevik__ClientId"] = "engine", ["Soltevik__ClientSecret"] = "s3cret",
            ["ErpSettings__Dalrofen__GrpcServiceUrl"] = _dalrofen.Urls.First(), ["Heartbeat__IntervalSeconds"] = "1",
            ["SyncStatusPush__Enabled"] = "false", ["StatementDistribution__Channels__Soltevik__Enabled"] = "true",
        };
        foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
        // Cleared in finally so these values cannot reach any other host started later in the
        // process.
        try { await _host.InitializeAsync(); }
        finally { foreach (var key in settings.Keys) Environment.SetEnvironmentVariable(key, null); }
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _soltevik.DisposeAsync();
        await _dalrofen.DisposeAsync();
    }

    /// <summary>
    /// Resolves T from a new async scope, or builds it with ActivatorUtilities if it is not
    /// registered, and disposes the scope when run completes.
    /// </summary>
    private async Task RunAsync<T>(Func<T, Task> run) where T : notnull
    {
        await using var scope = _host.App.Services.CreateAsyncScope();
        await run(ActivatorUtilities.GetServiceOrCreateInstance<T>(scope.ServiceProvider));
    }

    /// <summary>
    /// Re-reads until done accepts the value or 30 seconds pass. The last value is returned even
    /// after a timeout, so the caller's assertion reports what was seen.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // The delay is the loop's increment, so the first read happens at once and later reads
        // come 200 ms apart.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > deadline) return value;
        }
    }

    [Fact]
    public async Task Heartbeat_puts_the_job_host_online_and_its_status_push_makes_account_sync_live()
    {
        var schedules = await EventuallyAsync(() => _host.Client.GetStringAsync("/schedules"), page => page.Contains("JobHost Online"));
        Assert.Contains("JobHost Online", schedules);

        // The status push runs before account sync, since accounts are expected on the platform
        // only after a push.
        await RunAsync<SyncStatusPushJob>(job => job.ExecuteAsync());
        await RunAsync<AccountSyncJob>(job => job.ExecuteAsync());

        // The report is keyed by this machine's name. Value throws if no report arrived.
        var report = Platform.StatusOf(Environment.MachineName)!.Value;
        Assert.True(report.GetProperty("workerCount").GetInt32() > 0);
        Assert.Equal(("Healthy", "Available"), (report.GetProperty("overallStatus").GetString(), report.GetProperty("updateAvailability").GetString()));
        Assert.Contains("soltevik-api", report.GetProperty("components").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        // Matched by suffix because the platform stores the number zero-padded, as the
        // twelve-digit bill number below shows.
        Assert.Equal(120m, Platform.Accounts.Values.Single(a => a.AccountNumber.EndsWith("1001")).Balance);
    }

    [Fact]
    public async Task Statement_distribution_reaches_soltevik_once_the_status_push_makes_bills_live()
    {
        await using (var scope = _host.App.Services.CreateAsyncScope())
        {
            var preflight = scope.ServiceProvider.GetRequiredService<IDistributionPreflightService>();
            // Waits until preflight stops reporting an error, then asserts, so a timeout fails
            // here.
            Assert.False((await EventuallyAsync(() => preflight.ValidateAsync(), result => !result.IsError)).IsError);
        }
        await RunAsync<StatementGenerationJob>(job => job.ExecuteAsync(CancellationToken.None));
        // Waits until the heartbeat has marked the job host online before distribution runs.
        await EventuallyAsync(() => _host.Client.GetStringAsync("/schedules"), page => page.Contains("JobHost Online"));

        await RunAsync<StatementDistributionJob>(job => job.ExecuteChannelAsync(DistributionChannel.Soltevik));
        // Before any status push, distribution sends nothing to the platform.
        Assert.Empty(Platform.Bills);

        await RunAsync<SyncStatusPushJob>(job => job.ExecuteAsync());
        await RunAsync<StatementDistributionJob>(job => job.ExecuteChannelAsync(DistributionChannel.Soltevik));

        var bill = Assert.Single(Platform.Bills);
        // Exactly one bill: the account with balance 120, its number padded to twelve digits.
        Assert.Equal(("000000001001", 120m), (bill.AccountNumber, bill.Amount));
    }
}
