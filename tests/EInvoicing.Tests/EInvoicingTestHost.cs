/*
 * Starts an in-process platform web app on a free loopback port and seeds it with one company. It
 * then builds the module's service provider from several parts: a temp data directory, in-memory
 * settings layered under a JSON config file, and a settable clock. Unless the caller registers its
 * own ERP side, it also adds FakeCounterLedger keyed as provider Fake. StartAsync migrates the
 * module's database before returning, so tests can link, run jobs and read back through
 * Store.Dump. Each helper opens its own scope per call, so no scoped service outlives one action.
 * DisposeAsync releases the provider before the platform, then clears SQLite pools and deletes the
 * directory.
 */
using System.Text.Json.Nodes;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Link;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Models;
using EInvoicingPlatform;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EInvoicing.Tests;

/// <summary>
/// The module as the host joins it (AddModules over the configuration, the config store, IActiveErp, the ERP's
/// counter ledger under the active provider's key), with the platform stand-in running in-process on 127.0.0.1.
/// </summary>
public sealed class EInvoicingTestHost : IAsyncDisposable
{
    /// <summary>
    /// The single company seeded in StartAsync; LinkAsync links with this activation code and
    /// PlatformView reads back under this id.
    /// </summary>
    public const string CompanyId = "cmp-t1";
    public const string ActivationCode = "CODE-T1";

    public required WebApplication Platform { get; init; }
    public required PlatformStore Store { get; init; }
    public required IConfigurationRoot Configuration { get; init; }
    public required ServiceProvider Services { get; init; }
    public required string Directory { get; init; }
    public required FakeCounterLedger Ledger { get; init; }
    public required TestClock Clock { get; init; }

    /// <param name="settings">Overrides of the module's settings.</param>
    /// <param name="erp">Registers the ERP side; by default the in-memory <see cref="FakeCounterLedger"/> as provider "Fake".</param>
    public static async Task<EInvoicingTestHost> StartAsync(Dictionary<string, string?>? settings = null, Action<IServiceCollection, IConfiguration>? erp = null)
    {
        // The variable is process-wide and points at one fixed temp file, so every host started in
        // the test run shares it; it is set before any configuration is built.
        Environment.SetEnvironmentVariable("DPAPI_STANDIN_KEY_FILE", Path.Combine(Path.GetTempPath(), "einvoicing-tests-dpapi.key"));
        // Port 0 lets the OS pick a free port. platform.Urls reports the bound address only after
        // StartAsync, and EInvoicing:BaseUrl below is built from it, so the platform must start
        // first.
        var platform = PlatformServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await platform.StartAsync();
        var store = platform.Services.GetRequiredService<PlatformStore>();
        store.AddCompany(new PlatformCompany { Id = CompanyId, LegalName = "Test Council", Tin = "1000000001", Email = "clerk@test.example", ActivationCode = ActivationCode });

        var dir = System.IO.Directory.CreateTempSubdirectory("einvoicing-").FullName;
        var configPath = Path.Combine(dir, "config.json");
        // Sources are layered with later ones winning: defaults, then the caller's overrides, then
        // the JSON file at configPath. Polling is off, so edits to that file are seen only after
        // Configuration.Reload.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataDirectory"] = dir,
                ["Modules:EInvoicing:Enabled"] = "true",
                ["ErpSettings:ActiveProvider"] = "Fake",
                ["EInvoicing:BaseUrl"] = platform.Urls.First() + "/api",
                ["EInvoicing:Providers:CASH:MoneyType"] = "Cash",
                ["EInvoicing:Providers:ECOCASH:MoneyType"] = "mobilewallet",
                ["EInvoicing:Providers:ECOCASH:Name"] = "EcoCash",
                ["EInvoicing:SundryDebtors:RATES|USD"] = "SUNDRY-USD",
            })
            .AddInMemoryCollection(settings ?? [])
            .AddJsonDpapiConfiguration(configPath, enablePolling: false)
            .Build();

        var ledger = new FakeCounterLedger();
        // Registered as the TimeProvider, so the module reads this fixed instant until a test
        // assigns Clock.Now.
        var clock = new TestClock(new DateTimeOffset(2026, 3, 11, 9, 0, 0, TimeSpan.Zero));
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<TimeProvider>(clock);
        // Uses the same configPath as the JSON configuration source, so what this service saves is
        // what Reload picks up.
        services.AddSingleton<IJsonConfigService>(sp => new JsonConfigService(configPath, sp.GetRequiredService<ILogger<JsonConfigService>>()));
        // With a custom erp callback, neither IActiveErp nor the fake ledger is registered, so the
        // callback must supply the ERP side. Ledger is still created and exposed but is not in the
        // container.
        if (erp is null)
        {
            services.AddScoped<IActiveErp, ActiveErp>();
            services.AddKeyedSingleton<IErpCounterLedger>("Fake", ledger);
        }
        else
        {
            erp(services, configuration);
        }

        services.AddModules(configuration);

        var host = new EInvoicingTestHost
        {
            Platform = platform, Store = store, Configuration = configuration, Directory = dir,
            Services = services.BuildServiceProvider(), Ledger = ledger, Clock = clock,
        };
        // The DbContext is resolved from a throwaway scope and disposed with it, so the context
        // used for migration is never shared with later test scopes.
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<EInvoicingDbContext>().Database.MigrateAsync();
        return host;
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered, rather than
    /// returning null.
    /// </summary>
    public T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Links with the company's activation code and reloads the configuration the link wrote.</summary>
    public async Task<EInvoicingLinkStatus> LinkAsync()
    {
        using var scope = Services.CreateScope();
        var linked = await Get<IEInvoicingLinkService>(scope).LinkAsync(ActivationCode);
        // Needed because the JSON source does not poll; without Reload, later scopes would not see
        // the settings the link saved.
        Configuration.Reload();
        return linked.Value;
    }

    /// <summary>
    /// TJob itself is resolved from the container, so it must be registered; the delegate is
    /// awaited before the scope, and the job's scoped dependencies, are disposed.
    /// </summary>
    public async Task RunAsync<TJob>(Func<TJob, Task> run) where TJob : notnull
    {
        using var scope = Services.CreateScope();
        await run(Get<TJob>(scope));
    }

    public async Task<string?> StateAsync(string name)
    {
        using var scope = Services.CreateScope();
        return await Get<SyncStateStore>(scope).GetAsync(name);
    }

    /// <summary>
    /// The null-forgiving operator rests on the company seeded in StartAsync under CompanyId.
    /// </summary>
    public JsonObject PlatformView() => Store.Dump(CompanyId)!;

    /// <summary>
    /// Adds straight to the ledger's list. GetDebtorsAsync copies the list on each call, so a
    /// debtor added between job runs is seen by the next run.
    /// </summary>
    public void AddDebtor(string account, string name) =>
        Ledger.Debtors.Add(new ErpCounterDebtorDto { AccountNumber = account, Name = name, CurrencyCode = "usd", Fund = "RATES" });

    public async ValueTask DisposeAsync()
    {
        // The provider goes first, then the platform. ClearAllPools releases pooled SQLite
        // connections so the directory delete can succeed; an IOException from the delete is
        // swallowed.
        await Services.DisposeAsync();
        await Platform.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A clock the tests set.</summary>
public sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Only GetUtcNow is overridden; everything else comes from the base TimeProvider.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}
