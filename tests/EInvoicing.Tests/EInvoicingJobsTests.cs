/*
 * Tests the EInvoicing module on a test host. The host fakes the platform, the ERP ledger, the
 * clock and the document store. Most tests link first and then run the master-data job, because
 * the counter, standing and reconciliation jobs need the providers, products and buyers it pushes.
 * Jobs write summaries to module state under "last-run:" keys, and the tests compare these text
 * reports directly. Documents are built as JSON and placed in the platform store, then picked up
 * by the counter job.
 */
using System.Text.Json.Nodes;
using CalvoRia.Modules.EInvoicing.Features.Counter;
using CalvoRia.Modules.EInvoicing.Jobs;
using CalvoRia.Modules.EInvoicing.Link;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Models;
using Hangfire;
using Hangfire.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EInvoicing.Tests;

public sealed class EInvoicingJobsTests
{
    [Fact]
    public async Task Discovery_registers_the_module_and_schedules_its_four_jobs()
    {
        // Each test starts its own host, so state, ledger and platform data are not shared between
        // tests.
        await using var host = await EInvoicingTestHost.StartAsync();
        var registry = host.Services.GetRequiredService<IModuleRegistry>();
        Assert.True(registry.GetModule("EInvoicing")?.IsEnabled);

        // Collects job ids and cron strings instead of scheduling anything.
        var jobs = new RecordingJobManager();
        using var scope = host.Services.CreateScope();
        // Runs every registrar, so the test also catches jobs from other modules that were not
        // expected.
        foreach (var registrar in scope.ServiceProvider.GetServices<IRecurringJobRegistrar>())
            registrar.RegisterJobs(jobs, host.Configuration);

        // Ids are sorted before comparing, so the order of registration does not matter.
        Assert.Equal(
            ["einvoicing-counter * * * * *", "einvoicing-master-data 0 * * * *", "einvoicing-reconciliation 30 1 * * *", "einvoicing-standing */5 * * * *"],
            jobs.Added.Order());
    }

    [Fact]
    public async Task Link_stores_the_token_as_a_secret_and_status_follows_the_platform()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        using var scope = host.Services.CreateScope();
        var link = host.Get<IEInvoicingLinkService>(scope);

        // A code the platform does not accept gives the Rejected error and stores nothing.
        var wrong = await link.LinkAsync("NOT-A-CODE");
        Assert.Equal("EInvoicing.Rejected", wrong.FirstError.Code);

        var linked = await host.LinkAsync();
        Assert.Equal((EInvoicingLinkState.Linked, EInvoicingTestHost.CompanyId, "Test Council"), (linked.State, linked.CompanyId, linked.CompanyName));
        var store = host.Get<IJsonConfigService>(scope);
        // The raw stored value starts with the "<dpapi:" marker instead of holding the token as
        // plain text.
        Assert.StartsWith("<dpapi:", (await store.GetAllRawAsync())["EInvoicing:ApiToken"]);
        Assert.Equal(EInvoicingLinkState.Linked, (await link.GetStatusAsync()).State);

        // Revoking on the platform side changes the status the next time it is checked, without
        // relinking.
        host.Store.RevokeTokens(EInvoicingTestHost.CompanyId);
        Assert.Equal(EInvoicingLinkState.Revoked, (await link.GetStatusAsync()).State);

        // Stopping the platform turns the status into Unreachable rather than an error.
        await host.Platform.StopAsync();
        Assert.Equal(EInvoicingLinkState.Unreachable, (await link.GetStatusAsync()).State);

        await link.UnlinkAsync();
        // The configuration is reloaded so that removing the token is visible to the later reads.
        host.Configuration.Reload();
        Assert.Null(await store.GetAsync("EInvoicing:ApiToken"));
        Assert.Equal(EInvoicingLinkState.NotLinked, (await link.GetStatusAsync()).State);
    }

    [Fact]
    public async Task Master_data_job_pushes_providers_products_and_buyers_then_only_what_changed()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        SeedMasterData(host);
        await host.LinkAsync();

        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());
        var view = host.PlatformView();
        // Route provider names are stored upper-case. VISA is missing because it has no FDMS money
        // type, as the run report states.
        Assert.Equal(["CASH", "ECOCASH"], Keys(view["payment-providers"]));
        Assert.Equal("MobileWallet", (string?)view["payment-providers"]!["ECOCASH"]!["money_type"]);
        // MISC, whose tax class is Unclassified, is not among the pushed products.
        Assert.Equal(["RATES01", "WATER01"], Keys(view["products"]));
        Assert.Equal(["A1", "A2"], Keys(view["buyers"]));

        // Renaming one debtor and removing one service shapes the second run: one buyer sent and
        // one product deactivated.
        host.Ledger.Debtors[0] = host.Ledger.Debtors[0] with { Name = "Alice Moyo" };
        host.Ledger.Services.RemoveAll(s => s.Code == "WATER01");
        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());

        var lastRun = await host.StateAsync("last-run:master-data");
        Assert.StartsWith("provider: 0 sent, 0 deactivated, 2 unchanged; product: 0 sent, 1 deactivated, 1 unchanged; buyer: 1 sent, 0 deactivated, 1 unchanged", lastRun);
        Assert.Contains("Provider VISA has a receipt route but no FDMS money type", lastRun);
        view = host.PlatformView();
        Assert.Equal("Alice Moyo", (string?)view["buyers"]!["A1"]!["name"]);
        // A removed service stays on the platform with is_active set to false.
        Assert.False((bool)view["products"]!["WATER01"]!["is_active"]!);
    }

    [Fact]
    public async Task Standing_job_pushes_new_buyers_then_the_accounts_the_erp_change_log_names()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        SeedMasterData(host);
        // The change log names A1 twice, and the standing cursor later counts every entry read.
        host.Ledger.ChangeLog.AddRange(["A1", "A2", "A1"]);
        host.Ledger.Standings["A1"] = Standing("A1", 120m, ("B1", 120m));
        host.Ledger.Standings["A2"] = Standing("A2", 0m);
        await host.LinkAsync();
        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());

        await host.RunAsync<EInvoicingStandingJob>(j => j.ExecuteAsync());
        Assert.Equal(120m, (decimal)host.PlatformView()["account-standings"]!["A1"]!["balance"]!);

        host.Ledger.Standings["A1"] = Standing("A1", 80m, ("B1", 80m));
        host.Ledger.ChangeLog.Add("A1");
        await host.RunAsync<EInvoicingStandingJob>(j => j.ExecuteAsync());

        // Only A1, named by the new log entry, is refreshed; A2 is neither counted as unchanged
        // nor skipped.
        Assert.Equal("standing: 1 refreshed, 0 unchanged, 0 skipped", await host.StateAsync("last-run:standing"));
        var a1 = host.PlatformView()["account-standings"]!["A1"]!;
        Assert.Equal((80m, 80m), ((decimal)a1["balance"]!, (decimal)a1["bills"]![0]!["owed"]!));
        // After four change-log entries the cursor reads "4".
        Assert.Equal("4", await host.StateAsync("standing-cursor"));
    }

    [Fact]
    public async Task Counter_job_posts_documents_to_the_erp_ledger_reports_back_and_replays_one()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        SeedMasterData(host);
        await host.LinkAsync();
        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());
        var at = host.Clock.Now.AddHours(-1);
        // d1 pays 100: 60 against bill B1 and 40 for RATES01. The service line is posted first as
        // debit "R-001/D1", and the receipt then allocates 60 to B1 and 40 to that debit.
        AddDocument(host, Document("d1", "R-001", "A1", at, [("CASH", 100m)], Line("Bill", 60m, bill: "B1"), Line("Service", 40m, service: "RATES01")));
        // d2 has no account, so it needs the SUNDRY-USD account, which the ledger lacks at first;
        // the document ends as NeedsAttention.
        AddDocument(host, Document("d2", "R-002", null, at.AddMinutes(5), [("ECOCASH", 25m)], Line("Service", 25m, service: "RATES01")));

        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());

        var debit = host.Ledger.Posted["R-001/D1"];
        var receipt = host.Ledger.Posted["R-001"].Posting;
        Assert.Equal(("Debit", "RATES01", 40m), (debit.Posting.Kind, debit.Posting.ServiceCode, debit.Posting.Amount));
        Assert.Equal([new ErpCounterAllocationDto("B1", 60m), new ErpCounterAllocationDto(debit.Id, 40m)], receipt.Allocations);
        var postings = host.PlatformView()["postings"]!;
        Assert.Equal("Posted", (string?)postings["d1"]!["status"]);
        Assert.Equal(2, postings["d1"]!["erp_references"]!.AsArray().Count);
        Assert.Equal("NeedsAttention", (string?)postings["d2"]!["status"]);
        Assert.Contains("SUNDRY-USD", (string?)postings["d2"]!["message"]);

        // Once the sundry account exists, ReplayAsync queues d2 again and the next run posts it.
        host.Ledger.ExtraAccounts.Add("SUNDRY-USD");
        using (var scope = host.Services.CreateScope())
        {
            var feeds = await host.Get<EInvoicingFeedStatus>(scope).GetAsync();
            Assert.Equal(["d2"], feeds.CounterProblems.Select(t => t.Id));
            Assert.True(await host.Get<CounterTransactionsHandler>(scope).ReplayAsync("d2"));
        }
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());

        Assert.Equal("Posted", (string?)host.PlatformView()["postings"]!["d2"]!["status"]);
        Assert.Equal("SUNDRY-USD", host.Ledger.Posted["R-002"].Posting.AccountNumber);
        // "0 received" shows the replayed document is not counted as newly received.
        Assert.StartsWith("counter: 0 received, 1 posted", await host.StateAsync("last-run:counter"));
    }

    [Fact]
    public async Task Credit_note_is_held_until_its_original_is_posted_then_refunds_after_the_back_off()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        SeedMasterData(host);
        await host.LinkAsync();
        var at = host.Clock.Now.AddHours(-1);
        var credit = Document("d4", "R-004", "A1", at.AddMinutes(10), [("CASH", 30m)]);
        (credit["type"], credit["total"], credit["original_document_no"], credit["reason"]) = ("CreditNote", -30m, "R-001", "Overcharged");
        AddDocument(host, credit);

        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());
        Assert.Equal("Held", (string?)host.PlatformView()["postings"]!["d4"]!["status"]);

        AddDocument(host, Document("d1", "R-001", "A1", at, [("CASH", 100m)], Line("Bill", 100m, bill: "B1")));
        // This run posts the original, but the credit note still waits for its back-off time.
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());
        Assert.True(host.Ledger.Posted.ContainsKey("R-001"));
        Assert.False(host.Ledger.Posted.ContainsKey("R-004"));

        // Moving the test clock two minutes past the back-off lets the refund post.
        host.Clock.Now += TimeSpan.FromMinutes(2);
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());
        var refund = host.Ledger.Posted["R-004"].Posting;
        Assert.Equal(("Refund", 30m, "CASH", "Reversal of R-001: Overcharged"), (refund.Kind, refund.Amount, refund.Provider, refund.Description));
        Assert.Equal("Posted", (string?)host.PlatformView()["postings"]!["d4"]!["status"]);
    }

    [Fact]
    public async Task Jobs_skip_quietly_while_unlinked_and_fail_when_the_active_erp_has_no_counter_ledger()
    {
        // Dalrofen is made the active ERP. Until linking, the counter job does nothing and records
        // no last-run state.
        await using var host = await EInvoicingTestHost.StartAsync(new() { ["ErpSettings:ActiveProvider"] = "Dalrofen" });
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());
        Assert.Null(await host.StateAsync("last-run:counter"));

        await host.LinkAsync();
        // After linking, the master-data job throws because this provider has no counter ledger.
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync()));
        Assert.Contains("The active ERP provider ('Dalrofen') has no counter ledger", failed.Message);
    }

    [Fact]
    public async Task Reconciliation_job_compares_received_erp_and_platform_totals_for_yesterday()
    {
        await using var host = await EInvoicingTestHost.StartAsync();
        SeedMasterData(host);
        await host.LinkAsync();
        await host.RunAsync<EInvoicingMasterDataJob>(j => j.ExecuteAsync());
        // Yesterday comes from the host clock's local date, and noon is given the local offset for
        // that day.
        var yesterday = DateOnly.FromDateTime(host.Clock.GetLocalNow().Date).AddDays(-1);
        var noon = yesterday.ToDateTime(new TimeOnly(12, 0));
        var at = new DateTimeOffset(noon, TimeZoneInfo.Local.GetUtcOffset(noon));
        AddDocument(host, Document("d1", "R-001", "A1", at, [("CASH", 70m), ("ECOCASH", 30m)], Line("Bill", 100m, bill: "B1")));
        AddDocument(host, Document("d3", "R-003", "A2", at.AddHours(1), [("CASH", 10m)], Line("Bill", 10m, bill: "B7")));
        // Removing A2 stops d3 from posting, so the ERP total leaves out its 10.
        host.Ledger.Debtors.RemoveAll(d => d.AccountNumber == "A2");
        await host.RunAsync<EInvoicingCounterJob>(j => j.ExecuteAsync());

        await host.RunAsync<EInvoicingReconciliationJob>(j => j.ExecuteAsync());

        var report = await host.StateAsync($"reconciliation:{yesterday:yyyy-MM-dd}");
        // CASH: platform and received are 70 + 10 = 80, while ERP has only d1's 70. ECOCASH
        // matches at 30, and R-003 is listed as not posted.
        Assert.Equal(
            $"{yesterday:yyyy-MM-dd}: DIFFERENCES; CASH USD platform 80.00, received 80.00, ERP 70.00; " +
            "ECOCASH USD platform 30.00, received 30.00, ERP 30.00; not posted: R-003 (NeedsAttention)",
            report);
        Assert.Equal(report, await host.StateAsync("last-run:reconciliation"));
    }

    private static void SeedMasterData(EInvoicingTestHost host)
    {
        // Route names vary in case ("cash", "EcoCash"), and only the cash route names a fund.
        host.Ledger.Routes.AddRange(
        [
            new ErpCounterRouteDto { Provider = "cash", Currency = "USD", Fund = "RATES" },
            new ErpCounterRouteDto { Provider = "EcoCash", Currency = "USD" },
            new ErpCounterRouteDto { Provider = "VISA", Currency = "USD" },
        ]);
        host.Ledger.Services.AddRange(
        [
            new ErpCounterServiceDto { Code = "RATES01", Description = "Property rates", Fund = "RATES", TaxClass = "Exempt" },
            new ErpCounterServiceDto { Code = "WATER01", Description = "Water", Fund = "WATER", TaxClass = "Standard", TaxRatePercent = 15m },
            new ErpCounterServiceDto { Code = "MISC", Description = "Sundry", TaxClass = "Unclassified" },
        ]);
        host.AddDebtor("A1", "Alice");
        host.AddDebtor("A2", "Bongani");
    }

    /// <summary>
    /// Every bill item is 120, and Paid is 120 minus the amount owed; for example, owed 80 gives
    /// paid 40.
    /// </summary>
    private static ErpAccountStandingDto Standing(string account, decimal balance, params (string Bill, decimal Owed)[] bills) => new()
    {
        AccountNumber = account, CurrencyCode = "USD", Balance = balance, Source = "ledger", AsAt = DateTimeOffset.UtcNow,
        Items = bills.Select(b => new ErpStandingItemDto
        {
            BillId = b.Bill, Date = new DateTimeOffset(2026, 2, 28, 0, 0, 0, TimeSpan.Zero), Reference = "INV-" + b.Bill,
            ServiceCode = "RATES01", Service = "Property rates", Amount = 120m, Paid = 120m - b.Owed, Owed = b.Owed,
        }).ToList(),
    };

    /// <summary>
    /// The description falls back from the service code to the bill id.
    /// </summary>
    private static JsonObject Line(string kind, decimal amount, string? bill = null, string? service = null) => new()
    {
        ["kind"] = kind, ["bill_id"] = bill, ["service_code"] = service, ["description"] = service ?? bill,
        ["amount"] = amount, ["tax_class"] = "Exempt",
    };

    /// <summary>
    /// Total is the sum of the payments, and every payment is given the Cash money type.
    /// </summary>
    private static JsonObject Document(string id, string number, string? account, DateTimeOffset at, (string Provider, decimal Amount)[] payments, params JsonObject[] lines) => new()
    {
        ["id"] = id, ["document_no"] = number, ["type"] = "Receipt", ["fiscalised_at"] = at, ["location"] = "Civic Centre",
        ["account_no"] = account, ["currency"] = "USD", ["total"] = payments.Sum(p => p.Amount),
        ["fiscal"] = new JsonObject { ["device_id"] = "DEV-7", ["fiscal_day_no"] = 12, ["receipt_global_no"] = 345, ["verification_code"] = "VC-" + id },
        ["payments"] = new JsonArray(payments.Select(p => (JsonNode)new JsonObject { ["provider"] = p.Provider, ["money_type"] = "Cash", ["amount"] = p.Amount }).ToArray()),
        ["lines"] = new JsonArray(lines.Cast<JsonNode>().ToArray()),
    };

    /// <summary>
    /// The store returns null when it refuses the document, and the assert fails in that case.
    /// </summary>
    private static void AddDocument(EInvoicingTestHost host, JsonObject document) =>
        Assert.NotNull(host.Store.AddDocument(EInvoicingTestHost.CompanyId, (string)document["id"]!, document));

    /// <summary>
    /// Returns the keys of a JSON object in sorted order so comparisons do not depend on insertion
    /// order.
    /// </summary>
    private static List<string> Keys(JsonNode? set) => set!.AsObject().Select(kv => kv.Key).Order().ToList();

    /// <summary>
    /// Recurring-job manager that only records "id cron" pairs; Trigger does nothing.
    /// </summary>
    private sealed class RecordingJobManager : IRecurringJobManager
    {
        public List<string> Added { get; } = [];
        public void AddOrUpdate(string recurringJobId, Job job, string cronExpression, RecurringJobOptions options) => Added.Add($"{recurringJobId} {cronExpression}");
        public void Trigger(string recurringJobId) { }
        public void RemoveIfExists(string recurringJobId) => Added.Remove(recurringJobId);
    }
}
