/*
 * Starts a Dalrofen test server on a free loopback port, seeded with rates, accounts, billing
 * periods and employees. It then builds service providers configured to reach that server through
 * the program's module registration. Tests must create services only after InitializeAsync,
 * because the provider reads the server's address from Url. The server and its ledger live until
 * DisposeAsync, so every test in a class shares them.
 */
using CalvoRia.SharedKernel.Contracts.Modules;
using DalrofenErp;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrofen.Tests;

/// <summary>Starts the Dalrofen stand-in on a loopback port and builds the program's services against it.</summary>
public sealed class DalrofenFixture : IAsyncLifetime
{
    private WebApplication? _server;

    /// <summary>
    /// Resolved from the server's own container; calling it before InitializeAsync throws on the
    /// null server.
    /// </summary>
    public Ledger Ledger => _server!.Services.GetRequiredService<Ledger>();
    public string Url { get; private set; } = "";
    /// <summary>
    /// Read again on each access. Seed periods and the tests' year and month are computed from it
    /// separately.
    /// </summary>
    public static DateTime Today => DateTime.UtcNow.Date;

    public async Task InitializeAsync()
    {
        // Period key as year × 100 + month; for example, March 2026 gives 202603.
        var month = Today.Year * 100 + Today.Month;
        // AddMonths carries January back to December of the year before, so the previous-period
        // key stays valid.
        var previous = Today.AddMonths(-1);
        var seed = new LedgerSeed
        {
            MachineNumber = 7,
            Rates = [new RateSeed("ZWG", "Zimbabwe Gold", 26.5m)],
            VatRates = new() { ["RATES"] = 15m },
            Accounts =
            [
                new AccountSeed("1001", "A. Moyo", "USD", 120m),
                new AccountSeed("1002", "B. Ncube", "ZWG", 2650m),
                new AccountSeed("1003", "C. Dube", "USD", 0m),
                new AccountSeed("1004", "D. Phiri", "USD", -40m),
                new AccountSeed("1005", "E. Banda", "USD", 0m),
            ],
            BillingPeriods = [new PeriodSeed(previous.Year * 100 + previous.Month, "01"), new PeriodSeed(month, "01")],
            Employees =
            [
                new EmployeeSeed(501, "T. Sibanda", "t.sibanda@example.org", "ZZ", "Finance", new DateTime(2020, 1, 1),
                    [new PayItemSeed(1, "Basic salary", 1, 1500), new PayItemSeed(200, "PAYE", 2, 225)]),
                new EmployeeSeed(502, "R. Left", "r.left@example.org", "ZZ", "Works", new DateTime(2019, 1, 1),
                    [new PayItemSeed(1, "Basic salary", 1, 900)], new DateTime(2024, 6, 30)),
                new EmployeeSeed(601, "O. Other", "o.other@example.org", "AA", "Works", new DateTime(2019, 1, 1), []),
            ],
        };
        // Port 0 lets the operating system choose a free port; the real address is read from Urls
        // after start.
        _server = DalrofenErpServer.Build(["--urls", "http://127.0.0.1:0"], seed);
        await _server.StartAsync();
        Url = _server.Urls.First();
    }

    /// <summary>The program's chain: module discovery runs the ERP integration registrar, which calls AddErpPlugins.</summary>
    public ServiceProvider CreateServices(string provider = "Dalrofen", Action<IServiceCollection>? extra = null)
    {
        // Selects the active provider, points Dalrofen's gRPC address at the server and turns on
        // the payslips module.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ErpSettings:ActiveProvider"] = provider,
            ["ErpSettings:Dalrofen:GrpcServiceUrl"] = Url,
            ["Modules:Payslips:Enabled"] = "true",
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        // Module discovery runs each registrar, including the ERP integration one that adds the
        // ERP plugins.
        services.AddModules(configuration);
        // Runs after the modules, so its registrations come last and win when a single service of
        // that type is resolved.
        extra?.Invoke(services);
        // The caller owns the returned provider and disposes it.
        return services.BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The server is null if InitializeAsync never ran.
        if (_server is not null) await _server.DisposeAsync();
    }
}
