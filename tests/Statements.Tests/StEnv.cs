/*
 * Builds one test's environment: an ERP server that all tests share, a fresh platform server, a
 * temporary data directory, configuration pointing at both servers, and a ServiceProvider built
 * with the kernel's AddModules plus test replacements for the current user, job queueing and
 * heartbeats. StartAsync migrates the module databases before it returns, so a test can query them
 * at once. RunAsync, RunQueuedAsync and Db each open a new scope per call, so no DbContext is
 * shared between steps. Jobs enqueued through IBackgroundJobClient wait in Jobs until
 * RunQueuedAsync drains it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CalvoRia.Modules.Payslips.Infrastructure;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Persistence;
using DalrofenErp;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoltevikPlatform;

namespace Statements.Tests;

/// <summary>
/// The program's services for one test: the kernel's AddModules over a fresh data directory (Payslips, Statements,
/// ERP integration with the Dalrofen plug-in, Payments for ISoltevikService) against the Dalrofen and Soltevik stand-ins.
/// </summary>
public sealed class StEnv : IAsyncDisposable
{
    /// <summary>
    /// Computed once from the UTC date. The ERP seed's billing period and the tests' period checks
    /// both read it, so they always agree.
    /// </summary>
    public static readonly DateTime LastMonth = DateTime.UtcNow.Date.AddMonths(-1);

    /// <summary>
    /// Lazy, so the ERP server is built and started once per test process and shared by every
    /// StEnv. Port 0 lets the OS choose a port, which is read back from Urls. Accounts 1001 to 1004
    /// fall inside the statement range set in StartAsync, and 1009 lies outside it. The billing
    /// period is encoded as year times 100 plus month.
    /// </summary>
    private static readonly Lazy<Task<WebApplication>> Dalrofen = new(async () =>
    {
        var app = DalrofenErpServer.Build(["--urls", "http://127.0.0.1:0"], new LedgerSeed
        {
            Rates = [new RateSeed("ZWG", "Zimbabwe Gold", 26.5m)],
            Accounts =
            [
                new AccountSeed("1001", "A. Moyo", "USD", 120m), new AccountSeed("1002", "B. Ncube", "ZWG", 2650m),
                new AccountSeed("1003", "C. Dube", "USD", 75m), new AccountSeed("1004", "D. Phiri", "USD", 40m),
                new AccountSeed("1009", "Out Of Range", "USD", 10m),
            ],
            BillingPeriods = [new PeriodSeed(LastMonth.Year * 100 + LastMonth.Month, "01")],
            Employees =
            [
                new EmployeeSeed(501, "T. Sibanda", "t.sibanda@example.org", "ZZ", "Finance", new DateTime(2020, 1, 1),
                    [new PayItemSeed(1, "Basic salary", 1, 1500), new PayItemSeed(200, "PAYE", 2, 225)]),
            ],
        });
        await app.StartAsync();
        return app;
    });

    private readonly string _dir;
    public ServiceProvider Services { get; }
    public WebApplication Soltevik { get; }
    public Platform Platform => Soltevik.Services.GetRequiredService<Platform>();
    public ConcurrentQueue<Job> Jobs { get; } = new();

    private StEnv(string dir, IConfiguration config, WebApplication soltevik, Action<IServiceCollection, IConfiguration>? extra)
    {
        _dir = dir;
        Soltevik = soltevik;
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(config)
            .AddSingleton<ICurrentUserService, TestUser>()
            .AddSingleton<IBackgroundJobClient>(new QueueJobs(Jobs))
            .AddSingleton<IIntegrationEventTypeRegistry, IntegrationEventTypeRegistry>()
            .AddSingleton<IHeartbeatRepository, InMemoryHeartbeatRepository>()
            .AddSingleton<IJsonConfigService>(sp => new JsonConfigService(Path.Combine(dir, "config.json"), sp.GetRequiredService<ILogger<JsonConfigService>>()))
            .AddSingleton<ITenantConfigRepository, JsonTenantConfigRepository>();
        services.AddChannelSettingsServices(dir); // as the web host registers it
        services.AddModules(config);
        // The test's own registrations are added after AddModules, so for single-service
        // resolution they win over the module's registrations.
        extra?.Invoke(services, config);
        Services = services.BuildServiceProvider();
    }

    public static async Task<StEnv> StartAsync(Dictionary<string, string?>? settings = null, Action<IServiceCollection, IConfiguration>? extra = null)
    {
        var dalrofen = await Dalrofen.Value;
        // Unlike the ERP, the platform server is built new for each test, so its state does not
        // carry over between tests.
        var soltevik = SoltevikPlatformServer.Build(["--urls", "http://127.0.0.1:0", "--Platform:ClientId", "engine", "--Platform:ClientSecret", "s3cret",
            "--Platform:Tenant:ShortCode", "HRE", "--Platform:Tenant:Name", "Harare City"]);
        await soltevik.StartAsync();
        var dir = Directory.CreateTempSubdirectory("statements-").FullName;
        // Default settings: the Dalrofen provider, a statement range of 1001 to 1004, the payslips
        // module, the platform's credentials and the event-driven outbox.
        var values = new Dictionary<string, string?>
        {
            ["DataDirectory"] = dir,
            ["ErpSettings:ActiveProvider"] = "Dalrofen",
            ["ErpSettings:Dalrofen:GrpcServiceUrl"] = dalrofen.Urls.First(),
            ["ErpSettings:StatementStartAccount"] = "1001",
            ["ErpSettings:StatementEndAccount"] = "1004",
            ["Modules:Payslips:Enabled"] = "true",
            ["Soltevik:ApiUrl"] = soltevik.Urls.First(),
            ["Soltevik:ClientId"] = "engine",
            ["Soltevik:ClientSecret"] = "s3cret",
            ["Soltevik:ServiceProviderShortCode"] = "HRE",
            ["WorkflowJobs:UseEventDrivenOutbox"] = "true",
        };
        // The caller's settings override the defaults key by key; a null value is stored as null
        // rather than removed.
        foreach (var (key, value) in settings ?? [])
            values[key] = value;
        var env = new StEnv(dir, new ConfigurationBuilder().AddInMemoryCollection(values).Build(), soltevik, extra);
        using var scope = env.Services.CreateScope();
        // Each module database is migrated before the environment is returned. The channel
        // settings context is reached through its factory.
        await scope.ServiceProvider.GetRequiredService<PayslipsDbContext>().Database.MigrateAsync();
        await scope.ServiceProvider.GetRequiredService<StatementsDbContext>().Database.MigrateAsync();
        await scope.ServiceProvider.GetRequiredService<IDbContextFactory<ChannelSettingsDbContext>>().CreateDbContext().Database.MigrateAsync();
        return env;
    }

    /// <summary>Runs a job class the way Hangfire's activator does: from a fresh scope.</summary>
    public async Task RunAsync<T>(Func<T, Task> run) where T : notnull
    {
        // The scope is disposed once the job finishes, which releases its scoped DbContexts.
        using var scope = Services.CreateScope();
        // Resolves T if it is registered, and otherwise constructs it with its dependencies taken
        // from the scope.
        await run(ActivatorUtilities.GetServiceOrCreateInstance<T>(scope.ServiceProvider));
    }

    /// <summary>Runs what was enqueued (the outbox pump), as a Hangfire worker would.</summary>
    public async Task RunQueuedAsync()
    {
        // The loop runs until the queue is empty, so jobs that are enqueued while earlier ones run
        // are also executed.
        while (Jobs.TryDequeue(out var job))
        {
            using var scope = Services.CreateScope();
            var target = ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, job.Type);
            // The job's captured arguments are passed as they are, and the result is cast to Task
            // and awaited, so every queued method must return a Task.
            await (Task)job.Method.Invoke(target, job.Args.ToArray())!;
        }
    }

    public async Task<T> Db<TContext, T>(Func<TContext, Task<T>> query) where TContext : DbContext
    {
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<TContext>());
    }

    /// <summary>Tells the platform which capabilities this instance supports and loads the live set.</summary>
    public async Task GoLiveAsync(params string[] capabilities)
    {
        // Reports the supported capabilities under this machine's name, then has the engine's
        // capability service reload what the platform now marks live.
        Platform.ReportStatus(Environment.MachineName, JsonSerializer.SerializeToElement(new { supportedCapabilities = capabilities }));
        await Services.GetRequiredService<ISoltevikCapabilities>().RefreshAsync();
    }

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then stops the listener and returns that port for
    /// the caller to bind.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // Services are disposed before the platform server they call. The shared ERP server is
        // never disposed here.
        await Services.DisposeAsync();
        await Soltevik.DisposeAsync();
        // Pooled SQLite connections keep the database files open; clearing the pools lets the
        // directory be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException from a file still in use is ignored, which leaves the temporary directory
        // behind.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

public sealed class TestUser : ICurrentUserService
{
    /// <summary>
    /// Every action in the tests runs as the empty user id.
    /// </summary>
    public Guid UserId => Guid.Empty;
}

public sealed class QueueJobs(ConcurrentQueue<Job> queue) : IBackgroundJobClient
{
    public string Create(Job job, IState state)
    {
        queue.Enqueue(job);
        // Returns the queue's length as the job id, so ids repeat once jobs have been dequeued.
        return queue.Count.ToString();
    }

    /// <summary>
    /// Always reports that the state change did not happen.
    /// </summary>
    public bool ChangeState(string jobId, IState state, string expectedState) => false;
}
