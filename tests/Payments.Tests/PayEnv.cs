/*
 * Builds per-test service graphs for the Payments tests. StandIns starts the ERP and FDMS gateway
 * servers once per test run behind a Lazy, and all tests share them, while each PayEnv gets a new
 * platform server and its own temporary data directory. PayEnv.StartAsync assembles in-memory
 * configuration, can register a new fiscal device and write its certificate, builds the container
 * through AddModules, migrates the databases and, in fiscal mode, opens a fiscal day. Background
 * jobs go into the Jobs queue through QueueJobs and run only when a test calls RunQueuedAsync,
 * each one in its own scope.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Fiscalization.Jobs;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using DalrofenErp;
using FdmsGateway;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoltevikPlatform;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.DependencyInjection;

namespace Payments.Tests;

/// <summary>The ERP and FDMS gateway stand-ins, started once on loopback ports; each test gets its own Soltevik platform.</summary>
public static class StandIns
{
    public const string ClientId = "engine-test", ClientSecret = "s3cret";

    /// <summary>
    /// Each call starts a new platform server on a port the OS picks, seeded with tenant and
    /// release settings; the caller owns it, and PayEnv disposes it.
    /// </summary>
    public static async Task<WebApplication> SoltevikAsync()
    {
        var soltevik = SoltevikPlatformServer.Build(["--urls", "http://127.0.0.1:0", "--Platform:ClientId", ClientId, "--Platform:ClientSecret", ClientSecret,
            "--Platform:Tenant:ShortCode", "HRE", "--Platform:Tenant:Name", "Harare City", "--Platform:Releases:stable:ApprovedVersion", "2.1.0",
            "--Platform:Releases:stable:MinimumVersion", "1.0.0"]);
        await soltevik.StartAsync();
        return soltevik;
    }

    /// <summary>
    /// The Lazy starts both servers on first use, and every later caller awaits the same task, so
    /// ledger and gateway state carry over from one test to the next.
    /// </summary>
    private static readonly Lazy<Task<(WebApplication Dalrofen, WebApplication Fdms)>> Apps = new(async () =>
    {
        // Seeds two accounts in different currencies; 2650 is exactly 100 times the seeded 26.5
        // rate.
        var dalrofen = DalrofenErpServer.Build(["--urls", "http://127.0.0.1:0"], new LedgerSeed
        {
            MachineNumber = 9,
            Rates = [new RateSeed("ZWG", "Zimbabwe Gold", 26.5m)],
            Accounts = [new AccountSeed("1001", "A. Moyo", "USD", 200m), new AccountSeed("1002", "B. Ncube", "ZWG", 2650m)],
        });
        var fdms = GatewayApp.Build(["--urls", "http://127.0.0.1:0", "--FdmsGateway:QrUrl", "https://invoicetest.zimra.co.zw"]);
        await Task.WhenAll(dalrofen.StartAsync(), fdms.StartAsync());
        return (dalrofen, fdms);
    });

    public static async Task<Ledger> LedgerAsync() => (await Apps.Value).Dalrofen.Services.GetRequiredService<Ledger>();
    public static async Task<(string Dalrofen, string Fdms)> UrlsAsync()
    {
        var apps = await Apps.Value;
        // Only the gateway URL gets a trailing slash, so that as an HTTP base address, relative
        // request paths are appended to it instead of replacing its last segment.
        return (apps.Dalrofen.Urls.First(), apps.Fdms.Urls.First() + "/");
    }

    public static async Task<GatewayState> GatewayAsync() => (await Apps.Value).Fdms.Services.GetRequiredService<GatewayState>();
}

/// <summary>
/// The program's services for one test: the kernel's AddModules over a fresh data directory finds Payments, the ERP
/// integration (Dalrofen plug-in) and Fiscalization; Hangfire's client is a queue the test drains as a worker would.
/// </summary>
public sealed class PayEnv : IAsyncDisposable
{
    /// <summary>
    /// Static because the gateway's device table is shared by every environment in the process; the
    /// first fiscal environment gets 8101.
    /// </summary>
    private static int _nextDevice = 8100;
    private readonly string _dir;

    public ServiceProvider Services { get; }
    public ConcurrentQueue<Job> Jobs { get; } = new();
    public WebApplication Soltevik { get; }
    public Platform Platform => Soltevik.Services.GetRequiredService<Platform>();

    /// <summary>
    /// Jobs is initialised before this body runs, so QueueJobs captures the same queue that
    /// RunQueuedAsync later drains.
    /// </summary>
    private PayEnv(string dir, IConfiguration config, WebApplication soltevik)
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
        // The test doubles above are registered before AddModules adds the modules for the same
        // configuration.
        services.AddModules(config);
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Caller settings are applied last, so they override any default below, including the fiscal
    /// ones.
    /// </summary>
    public static async Task<PayEnv> StartAsync(bool fiscal = false, Dictionary<string, string?>? settings = null)
    {
        var (dalrofen, gateway) = await StandIns.UrlsAsync();
        var soltevik = await StandIns.SoltevikAsync();
        var dir = Directory.CreateTempSubdirectory("payments-").FullName;
        var values = new Dictionary<string, string?>
        {
            ["DataDirectory"] = dir,
            ["Soltevik:ApiUrl"] = soltevik.Urls.First(),
            ["Soltevik:ClientId"] = StandIns.ClientId,
            ["Soltevik:ClientSecret"] = StandIns.ClientSecret,
            ["ErpSettings:ActiveProvider"] = "Dalrofen",
            ["ErpSettings:Dalrofen:GrpcServiceUrl"] = dalrofen,
            ["Fdms:IsEnabled"] = fiscal ? "true" : "false",
        };
        if (fiscal)
        {
            // Interlocked keeps device ids unique when tests start environments in parallel.
            var deviceId = Interlocked.Increment(ref _nextDevice);
            var pfx = Path.Combine(dir, "device.pfx");
            // The certificate file must exist before the configuration that points at it is built.
            await RegisterDeviceAsync(gateway, deviceId, dir, pfx);
            values["Fdms:ApiUrl"] = gateway;
            values["Fdms:DeviceId"] = deviceId.ToString();
            values["Fdms:DeviceCertificateFilePath"] = pfx;
            // Must equal the password RegisterDeviceAsync uses when it exports the PFX.
            values["Fdms:DeviceCertificatePassword"] = "pfx-pass";
            values["Fdms:VendorName"] = "CalvoRia Test";
            values["Fdms:VendorTIN"] = "1000000001";
            values["Fdms:UnresolvedTaxPolicy"] = "1";
        }

        foreach (var (key, value) in settings ?? [])
            values[key] = value;

        var env = new PayEnv(dir, new ConfigurationBuilder().AddInMemoryCollection(values).Build(), soltevik);
        using var scope = env.Services.CreateScope();
        // Migrations run in a scope that ends when StartAsync returns; later work opens scopes of
        // its own.
        await scope.ServiceProvider.GetRequiredService<PaymentsDbContext>().Database.MigrateAsync();
        if (fiscal)
        {
            await scope.ServiceProvider.GetRequiredService<FiscalizationDbContext>().Database.MigrateAsync();
            // Jobs queued by opening the fiscal day are run straight away, so a fiscal environment
            // starts with its day already open.
            await scope.ServiceProvider.GetRequiredService<FiscalDayManagementJob>().OpenFiscalDayAsync();
            await env.RunQueuedAsync();
        }

        return env;
    }

    /// <summary>
    /// Adds the device to the gateway's table under its Gate lock, then registers it over HTTP
    /// through the FDMS SDK with the same activation key and serial. The SDK runs in a throwaway
    /// container whose storage sits under the test directory, and the certificate and key it
    /// returns become the PFX that the configuration points at.
    /// </summary>
    private static async Task RegisterDeviceAsync(string gateway, int deviceId, string dir, string pfx)
    {
        var state = await StandIns.GatewayAsync();
        lock (state.Gate)
            state.Devices[deviceId] = new Device
            {
                DeviceId = deviceId, SerialNo = $"SN-{deviceId}", ActivationKey = $"KEY{deviceId}",
                TaxPayerName = "Harare City", TaxPayerTin = "2000000002", VatNumber = "220000002", BranchName = "Main",
            };
        await using var sp = new ServiceCollection().AddLogging()
            .AddFdmsSdk(b => b.WithBaseUrl(gateway).WithDevice("SoltevikSyncEngine", "1.0").WithStorage(Path.Combine(dir, "fdms"), "fdms.db"))
            .BuildServiceProvider();
        using var scope = sp.CreateScope();
        var registered = await scope.ServiceProvider.GetRequiredService<IFdmsSdk>().Device.RegisterAsync(deviceId, $"KEY{deviceId}", $"SN-{deviceId}");
        // On failure, the assertion message joins every error the registration returned.
        Assert.True(registered.IsSuccess, string.Join("; ", registered.Errors.Select(e => e.Message)));
        // CreateFromPem pairs the certificate with its private key, so the exported PFX carries
        // both.
        using var cert = X509Certificate2.CreateFromPem(registered.Value!.CertificatePem, registered.Value.PrivateKeyPem);
        await File.WriteAllBytesAsync(pfx, cert.Export(X509ContentType.Pfx, "pfx-pass"));
    }

    /// <summary>Runs a job class the way Hangfire's activator does: from a fresh scope.</summary>
    public async Task RunAsync<T>(Func<T, Task> run) where T : notnull
    {
        using var scope = Services.CreateScope();
        await run(ActivatorUtilities.GetServiceOrCreateInstance<T>(scope.ServiceProvider));
    }

    /// <summary>Runs what was enqueued (outbox pumps, fiscal jobs), including what those runs enqueue.</summary>
    public async Task RunQueuedAsync()
    {
        // Jobs enqueued while a job runs join the same queue and are picked up by this loop, so it
        // returns only once the queue is empty; jobs run one at a time, first in first out.
        while (Jobs.TryDequeue(out var job))
        {
            using var scope = Services.CreateScope();
            var target = ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, job.Type);
            // The job method is invoked by reflection with its captured arguments and awaited as a
            // Task, so it has to return one.
            await (Task)job.Method.Invoke(target, job.Args.ToArray())!;
        }
    }

    public async Task<T> QueryAsync<T>(Func<PaymentsDbContext, Task<T>> query)
    {
        // A new scope gives a DbContext with no tracked entities, so the query sees what earlier
        // scopes saved.
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<PaymentsDbContext>());
    }

    public async ValueTask DisposeAsync()
    {
        // The container is disposed first so its database connections close; ClearAllPools then
        // releases pooled SQLite handles so the directory can be deleted, and a directory still in
        // use is left behind.
        await Services.DisposeAsync();
        await Soltevik.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

public sealed class TestUser : ICurrentUserService
{
    public Guid UserId => Guid.Empty;
}

public sealed class QueueJobs(ConcurrentQueue<Job> queue) : IBackgroundJobClient
{
    /// <summary>
    /// Only records the job; the queue's length at that moment is returned as its id.
    /// </summary>
    public string Create(Job job, IState state)
    {
        queue.Enqueue(job);
        return queue.Count.ToString();
    }

    /// <summary>
    /// No state change is applied here; the call reports false.
    /// </summary>
    public bool ChangeState(string jobId, IState state, string expectedState) => false;
}
