/*
 * Fixture for the Sage bridge tests. It writes a bridge config with a DPAPI-encrypted shared
 * secret, plus a ledger file, into a temporary directory, then starts the bridge host in-process
 * from that config on a loopback port picked in advance. Tests read Dir, ConfigPath, Url and the
 * secret from it; DisposeAsync stops the host and deletes the directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Telvonex.SagePastel.Bridge.Host.Hosting;

namespace Sage.Tests;

/// <summary>Starts the stand-in bridge in-process on a free loopback port, with an encrypted secret and a seeded ledger.</summary>
public sealed class BridgeFixture : IAsyncLifetime
{
    public const string Secret = "s3cret-for-tests";
    /// <summary>002's verdict on a bridge without a valid Sage SDK licence, which the stand-in never has.</summary>
    public const string Licence = "Statements and balances work, but receipts cannot be posted: the Sage SDK licence is not valid";
    private WebApplication? _app;

    public string Dir { get; } = Directory.CreateTempSubdirectory("sage-bridge-").FullName;
    public string ConfigPath => Path.Combine(Dir, "bridge-config.json");
    /// <summary>
    /// The port is fixed when the fixture is constructed, before the host starts, so the URL can be
    /// written into the config.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

    public async Task InitializeAsync()
    {
        WriteConfig(ConfigPath, Url, DpapiSecret.Encrypt(Secret));
        // Customers span ZAR and USD accounts; the status tests expect exactly those two
        // currencies in the bridge's health answer.
        File.WriteAllText(Path.Combine(Dir, "sage-ledger.json"), """
        {
          "customers": [
            { "accountNumber": "ACC001", "name": "Mbeki Holdings", "currency": "ZAR", "address": { "city": "Gqeberha" } },
            { "accountNumber": "ACC002", "name": "Dube Trading", "currency": "ZAR" },
            { "accountNumber": "USD001", "name": "Harare Freight", "currency": "USD" }
          ],
          "invoices": [
            { "accountNumber": "ACC001", "reference": "INV1001", "date": "2026-10-05", "amount": 400.00, "description": "Rates October" },
            { "accountNumber": "ACC001", "reference": "INV1101", "date": "2026-11-05", "amount": 450.00, "description": "Rates November" },
            { "accountNumber": "ACC002", "reference": "INV1002", "date": "2026-10-06", "amount": 80.00, "description": "Water October" },
            { "accountNumber": "ACC002", "reference": "INV1102", "date": "2026-11-06", "dueDate": "2026-11-26", "amount": 120.00, "description": "Water November" },
            { "accountNumber": "USD001", "reference": "INV0901", "date": "2026-09-07", "amount": 75.00, "description": "Levy September" }
          ]
        }
        """);
        // The host takes everything from the config passed with --config.
        _app = SagePastelBridge.BridgeHost.Build(["--config", ConfigPath]);
        await _app.StartAsync();
    }

    /// <summary>
    /// SharedSecret is written as given, so the caller chooses between a wrapped value and plain
    /// text.
    /// </summary>
    public static void WriteConfig(string path, string url, string sharedSecret) =>
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Listen = new { Url = url, SharedSecret = sharedSecret },
            Pastel = new
            {
                SqlServer = "sql01", CompanyDatabase = "SAGE_ZAR", CurrencyMode = "MultiCurrencyModule", HomeCurrencyCode = "ZAR",
                ArGlAccountCode = "8400",
            },
        }));

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, and the listener releases it on
    /// return; tests also use this to get an address where nothing answers.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task DisposeAsync()
    {
        // The host is null if InitializeAsync failed before building it.
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(Dir, recursive: true);
    }
}
