/*
 * Runs the counter feed end to end with ActiveProvider set to Sage. A bridge web host is started
 * on a free port from a config file and a ledger file written to a temp directory. The module host
 * is started with the ERP plug-ins in place of the fake ledger, pointed at the bridge by URL and
 * shared secret. After linking, the master-data job publishes the service's tax class, and a
 * fiscalised receipt with a bill line and a service line is placed on the platform for the counter
 * job. The booking must come back held with the licence message, while the standing job still
 * reports the unpaid bill.
 */
using System.Text.Json.Nodes;
using CalvoRia.Modules.EInvoicing.Jobs;
using CalvoRia.SharedKernel.DependencyInjection;
using Microsoft.AspNetCore.Builder;

namespace EInvoicing.Tests;

/// <summary>The counter feed with ActiveProvider=Sage: the plug-in's counter ledger over the bridge stand-in.</summary>
public sealed class SageCounterLedgerTests
{
    [Fact]
    public async Task Counter_booking_through_the_Sage_counter_ledger_is_held_behind_the_licence_and_the_standing_still_reads()
    {
        var dir = Directory.CreateTempSubdirectory("sage-bridge-").FullName;
        var configPath = Path.Combine(dir, "bridge-config.json");
        // SharedSecret must equal ErpSettings:Sage:BridgeSharedSecret passed below. The RATES01
        // class Exempt is what the tax_class assertion after the master-data job expects, and the
        // CASH route matches the receipt's payment provider.
        File.WriteAllText(configPath, """
            {"Listen": {"SharedSecret": "bridge-secret"},
             "Pastel": {"SqlServer": "stand-in", "CompanyDatabase": "COUNCIL", "CurrencyMode": "SingleCurrency", "HomeCurrencyCode": "USD",
                        "ReceiptRoutes": [{"Provider": "CASH", "TransactionCode": "RC"}],
                        "Tax": {"ServiceTaxClasses": {"RATES01": "Exempt"}}}}
            """);
        // One customer A1 with one invoice INV-1 of 60. Because the booking is refused, the final
        // assertion still expects a balance of 60 and one bill.
        File.WriteAllText(Path.Combine(dir, "sage-ledger.json"), """
            {"customers": [{"accountNumber": "A1", "name": "Alice", "currency": "USD"}],
             "invoices": [{"accountNumber": "A1", "reference": "INV-1", "date": "2026-02-01", "dueDate": "2026-02-28", "amount": 60, "description": "Rates"}]}
            """);
        // await using disposes in reverse order, so the module host declared below shuts down
        // before this bridge.
        await using var bridge = SagePastelBridge.BridgeHost.Build(["--config", configPath, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await bridge.StartAsync();

        await using var host = await EInvoicingTestHost.StartAsync(
            new() { ["ErpSettings:ActiveProvider"] = "Sage", ["ErpSettings:Sage:BridgeUrl"] = bridge.Urls.First(), ["ErpSettings:Sage:BridgeSharedSecret"] = "bridge-secret" },
            (services, configuration) => services.AddErpPlugins(configuration));
        await host.LinkAsync();
        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());
        Assert.Equal("Exempt", (string?)host.PlatformView()["products"]!["RATES01"]!["tax_class"]);

        // The lines add up to the document total (60 bill + 40 service = 100), and the single cash
        // payment covers that 100.
        var doc = new JsonObject
        {
            ["id"] = "d1", ["document_no"] = "R-100", ["type"] = "Receipt", ["fiscalised_at"] = host.Clock.Now, ["location"] = "Civic Centre",
            ["account_no"] = "A1", ["currency"] = "USD", ["total"] = 100m,
            ["fiscal"] = new JsonObject { ["device_id"] = "DEV-7", ["verification_code"] = "VC-1" },
            ["payments"] = new JsonArray(new JsonObject { ["provider"] = "CASH", ["money_type"] = "Cash", ["amount"] = 100m }),
            ["lines"] = new JsonArray(
                new JsonObject { ["kind"] = "Bill", ["bill_id"] = "INV-1", ["amount"] = 60m, ["tax_class"] = "Exempt" },
                new JsonObject { ["kind"] = "Service", ["service_code"] = "RATES01", ["description"] = "Rates", ["amount"] = 40m, ["tax_class"] = "Exempt" }),
        };
        // The document must be on the platform before the counter job runs, since the job reads it
        // from there.
        host.Store.AddDocument(EInvoicingTestHost.CompanyId, "d1", doc);
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());
        // The stand-in holds no valid Sage SDK licence: the booking is refused and held for retry, nothing settles.
        var posting = host.PlatformView()["postings"]!["d1"]!;
        Assert.Equal("Held", (string?)posting["status"]);
        Assert.Contains("the Sage SDK licence is not valid", (string?)posting["message"]);

        // Runs after the refused booking, so the standing reflects the ledger file unchanged.
        await host.RunAsync<EInvoicingStandingJob>(j => j.ExecuteAsync());
        var standing = host.PlatformView()["account-standings"]!["A1"]!;
        // Balance and bill count are compared as one tuple, so a mismatch in either fails the same
        // assertion.
        Assert.Equal((60m, 1), ((decimal)standing["balance"]!, standing["bills"]!.AsArray().Count));
    }
}
