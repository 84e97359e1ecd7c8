/*
 * Exercises the Sage ERP plugin as the host would resolve it, through configuration with
 * ActiveProvider set to Sage and AddErpPlugins, against the bridge that BridgeFixture serves. Each
 * test gets its service from Resolve, which builds a new container every time, so no state carries
 * between calls except what the bridge holds. Booking calls are expected to fail with the licence
 * error and leave nothing behind. Read calls such as statements, currencies and billing periods
 * return the bridge's figures, and a wrong shared secret shows how a refused call surfaces in each
 * case.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Sage.Tests;

/// <summary>The Sage services as the host gets them: ActiveProvider=Sage through AddErpPlugins, against the stand-in bridge.</summary>
public sealed class SageErpServiceTests(BridgeFixture bridge) : IClassFixture<BridgeFixture>
{
    /// <summary>
    /// Builds a fresh container from in-memory settings that point at the fixture's URL. Passing a
    /// secret other than BridgeFixture.Secret lets a test make the bridge refuse the call, as the
    /// "wrong" cases do.
    /// </summary>
    private T Resolve<T>(string secret = BridgeFixture.Secret) where T : class
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ErpSettings:ActiveProvider"] = "Sage",
            ["ErpSettings:Sage:BridgeUrl"] = bridge.Url,
            ["ErpSettings:Sage:BridgeSharedSecret"] = secret,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.AddErpPlugins(configuration);
        // IActiveErp is resolved inside a scope, and Get<T> returns the active provider's
        // implementation of T, which here is Sage.
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IActiveErp>().Get<T>();
    }

    /// <summary>
    /// The RRN is derived from the id, so "PAY-1" gives "RRN-PAY-1". The date falls in November
    /// 2026 at +02:00, the same period 202611 that the statement tests read.
    /// </summary>
    private static ErpTransactionCreateDto Payment(string id, string account, decimal amount) => new()
    {
        SoltevikPaymentId = id, AccountNumber = account, Amount = amount, Currency = "ZAR",
        TransactionDate = new DateTimeOffset(2026, 11, 20, 10, 0, 0, TimeSpan.FromHours(2)), PaymentMethod = "Card", RRN = "RRN-" + id,
    };

    [Fact]
    public async Task Payment_is_refused_behind_the_Sage_licence_and_nothing_is_booked()
    {
        var erp = Resolve<IErpService>();
        Assert.Equal(ActiveErpProvider.Sage, (await erp.GetActiveProviderAsync()).Value);

        var created = await erp.CreateTransactionAsync(Payment("PAY-1", "ACC001", 500m));
        // The refusal is an ErrorOr failure, not an exception, and its code and type are checked
        // together as one tuple.
        Assert.Equal(("Sage.LicenceInvalid", ErrorType.Failure), (created.FirstError.Code, created.FirstError.Type));
        Assert.Contains("the Sage SDK licence is not valid", created.FirstError.Description);
        Assert.Equal("Sage.LicenceInvalid", (await erp.PostTransactionAsync("000001")).FirstError.Code);

        // Proof that nothing was booked: the payment cannot be found, and ACC001's balance stays
        // at the 850 the stream test reports (400 brought forward plus 450 charged), with no 500
        // taken off it.
        Assert.Null(await erp.FindTransactionBySoltevikIdAsync("PAY-1"));
        Assert.Equal(850m, (await erp.GenerateStatementAsync("ACC001", 2026, 11)).Value.Balance);
    }

    [Fact]
    public async Task Unknown_payment_is_null_but_a_refused_call_throws()
    {
        Assert.Null(await Resolve<IErpService>().FindTransactionBySoltevikIdAsync("NO-SUCH-PAYMENT"));
        // An unknown payment returns null, but a call refused for a bad secret throws
        // InvalidOperationException. A null result therefore means only "not found".
        await Assert.ThrowsAsync<InvalidOperationException>(() => Resolve<IErpService>("wrong").FindTransactionBySoltevikIdAsync("PAY-1"));
    }

    [Fact]
    public async Task Statement_carries_the_months_movement_and_balance()
    {
        var statement = (await Resolve<IErpService>().GenerateStatementAsync("ACC002", 2026, 11)).Value;
        Assert.Equal(200m, statement.Balance);
        Assert.Equal(200m, statement.TotalAmount);
        Assert.Equal(1, statement.TransactionCount);
        Assert.Equal("ZAR", statement.CurrencyCode);
        // ErpPeriod packs year and month as year*100+month, so 2026 and 11 give 202611.
        Assert.Equal(202611, statement.ErpPeriod);
    }

    [Fact]
    public async Task Statement_stream_lists_every_account_of_the_currency()
    {
        var rows = new List<ErpStatementSummaryDto>();
        await foreach (var row in Resolve<IErpService>().GetStatementsStreamAsync(new ErpStatementFilterDto { PeriodYear = 2026, PeriodMonth = 11, Currency = "ZAR" }))
            rows.Add(row);
        // Rows come back in account order, and the comparison depends on that order.
        Assert.Equal(["ACC001", "ACC002"], rows.Select(r => r.AccountNumber));
        // Amount due, its current part and the arrears: ACC001 brought 400 forward and was charged 450.
        Assert.Equal((850m, 450m, 400m), (rows[0].TotalAmount, rows[0].CurrentBalance, rows[0].ArrearsBalance));
        Assert.All(rows, r => Assert.Equal(202611, r.ErpPeriod));
    }

    [Fact]
    public async Task Statement_currencies_come_from_the_bridge()
    {
        Assert.Equal(["USD", "ZAR"], (await Resolve<IErpService>().GetStatementCurrenciesAsync()).Value);
        // Only a NotFound (an older bridge) reads as "no currencies"; a refused call stays an error.
        Assert.Equal("Sage.Unauthorized", (await Resolve<IErpService>("wrong").GetStatementCurrenciesAsync()).FirstError.Code);
    }

    [Fact]
    public async Task Billing_periods_newest_first_and_latest_per_currency()
    {
        var erp = Resolve<IErpService>();
        // Periods are yyyyMM strings, newest first. USD's latest is 2026-09 even though the
        // overall latest is 202611, and a currency with no periods gives NotFound rather than
        // null.
        Assert.Equal(["202611", "202610", "202609"], (await erp.GetBillingPeriodsAsync()).Value.Select(p => p.Period));
        var usd = (await erp.GetLatestBillingPeriodAsync("USD")).Value;
        Assert.Equal((2026, 9), (usd.Year, usd.Month));
        Assert.Equal(ErrorType.NotFound, (await erp.GetLatestBillingPeriodAsync("EUR")).FirstError.Type);
    }

    [Fact]
    public async Task Settlement_journal_is_refused_behind_the_Sage_licence_and_no_leg_is_booked()
    {
        var poster = Resolve<IErpSettlementPoster>();
        var id = Guid.NewGuid();
        // Two legs with the same credit account 8450 and amounts of 970 and 30. Each leg reference
        // is derived from the settlement id and the leg kind through SettlementLegReference.For.
        var request = new ErpSettlementPostingRequest
        {
            SettlementId = id, SettlementDate = new DateOnly(2026, 11, 30), Currency = "ZAR", TransferReference = "TRF-9", ProcessorName = "CardCo",
            Legs =
            [
                new() { Leg = SettlementLeg.Net, Reference = SettlementLegReference.For(id, SettlementLeg.Net), Amount = 970m, DebitAccount = "8410", CreditAccount = "8450" },
                new() { Leg = SettlementLeg.Fee, Reference = SettlementLegReference.For(id, SettlementLeg.Fee), Amount = 30m, DebitAccount = "4100", CreditAccount = "8450" },
            ],
        };

        var refused = await poster.PostSettlementAsync(request);
        Assert.Equal("Sage.LicenceInvalid", refused.FirstError.Code);
        Assert.Contains("the Sage SDK licence is not valid", refused.FirstError.Description);

        // Looking up the fee leg by the same derived reference after the refusal gives
        // LegNotFound, which shows no leg was booked.
        var fee = await poster.FindSettlementLegAsync(new ErpSettlementLegLookup { Leg = SettlementLeg.Fee, Reference = request.Legs[1].Reference, Currency = "ZAR" });
        Assert.Equal("Erp.Settlement.LegNotFound", fee.FirstError.Code);
    }
}
