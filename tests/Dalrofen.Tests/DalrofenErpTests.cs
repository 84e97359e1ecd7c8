/*
 * Runs the Dalrofen provider end to end through the services that DalrofenFixture builds, calling
 * the server the fixture started and checking its in-memory ledger. Each test builds its own
 * service provider and scope, but all tests in the class share one server and ledger. Ledger
 * assertions therefore depend on each test using its own payment ids and accounts. Payments go
 * through IErpService. Feeds, settlement posting and payslips are resolved as keyed services under
 * the provider name.
 */
using System.Globalization;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Errors;
using CalvoRia.SharedKernel.Models;
using DalrofenErp;
using ErrorOr;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrofen.Tests;

/// <summary>The Dalrofen jobs through AddErpPlugins (via the ERP integration module) against the stand-in server.</summary>
public sealed class DalrofenErpTests(DalrofenFixture fixture) : IClassFixture<DalrofenFixture>
{
    /// <summary>
    /// Key used to resolve the keyed debtor-balance, currency-rate, settlement and payslip
    /// services.
    /// </summary>
    private const string Provider = "Dalrofen";
    /// <summary>
    /// Year and month of the fixture's UTC date, which match the later of the two billing periods
    /// seeded.
    /// </summary>
    private static readonly int Year = DalrofenFixture.Today.Year, Month = DalrofenFixture.Today.Month;

    /// <summary>
    /// Every payment is in USD and goes to account 1001 unless another account is given.
    /// </summary>
    private static ErpTransactionCreateDto Payment(string id, string method, decimal amount, string? rrn, string account = "1001") => new()
    {
        SoltevikPaymentId = id, Amount = amount, Currency = "USD", CustomerReference = account,
        PaymentMethod = method, RRN = rrn, Description = "Rates payment " + id,
    };

    [Fact]
    public async Task Receipt_and_cheque_payment_are_posted_found_again_and_a_duplicate_is_refused()
    {
        using var sp = fixture.CreateServices();
        var erp = sp.CreateScope().ServiceProvider.GetRequiredService<IErpService>();

        // Card and cheque both lower account 1001 from its seeded 120: 120 − 20 − 30 = 70.
        var card = await erp.CreateTransactionAsync(Payment("PAY-1", "CARD", 20m, "RRN-0001"));
        var cheque = await erp.CreateTransactionAsync(Payment("PAY-2", "CHEQUE", 30m, "CHQ-0002"));

        Assert.False(card.IsError);
        Assert.False(cheque.IsError);
        // The reference begins with RCT, then the seeded machine number 7 padded to three digits,
        // then today's date.
        Assert.StartsWith($"RCT007{DalrofenFixture.Today:yyyyMMdd}", card.Value.ErpReference);
        Assert.Equal(20m, card.Value.BookedAmount);
        Assert.Equal(70m, fixture.Ledger.BalanceOf("1001"));

        // Finds the cheque by its payment id together with the cheque number passed as RRN.
        var found = await erp.FindExistingTransactionAsync(new ErpTransactionLookup("PAY-2", "CHQ-0002"));
        Assert.Equal(cheque.Value.ErpReference, found!.ErpReference);
        // An unknown payment id gives null rather than an error.
        Assert.Null(await erp.FindTransactionBySoltevikIdAsync("PAY-NONE"));

        var full = await erp.GetFullTransactionAsync(card.Value.ErpReference!);
        // The account number comes back padded with zeros to twelve digits.
        Assert.Equal("000000001001", full.Value.Customer.AccountNumber);
        Assert.Equal(20m, full.Value.ReceiptInfo.TotalAmount);

        // Posting the same id and RRN again gives a Conflict, and the balance stays at 70.
        var duplicate = await erp.CreateTransactionAsync(Payment("PAY-1", "CARD", 20m, "RRN-0001"));
        Assert.Equal(ErrorType.Conflict, duplicate.FirstError.Type);
        Assert.Equal(70m, fixture.Ledger.BalanceOf("1001"));
    }

    [Fact]
    public async Task Payment_without_rrn_or_for_an_unknown_account_is_refused()
    {
        using var sp = fixture.CreateServices();
        var erp = sp.CreateScope().ServiceProvider.GetRequiredService<IErpService>();

        // A non-cash payment with a null RRN is refused with a provider-specific code, while the
        // cash test below accepts a null RRN.
        var noRrn = await erp.CreateTransactionAsync(Payment("PAY-3", "EFT", 10m, rrn: null));
        // Account 9999 is not seeded, so the result is NotFound.
        var unknown = await erp.CreateTransactionAsync(Payment("PAY-4", "CARD", 10m, "RRN-0004", account: "9999"));

        Assert.Equal("Dalrofen.MissingRRN", noRrn.FirstError.Code);
        Assert.Equal(ErrorType.NotFound, unknown.FirstError.Type);
    }

    [Fact]
    public async Task Cash_receipt_amounts_travel_in_invariant_form_under_a_comma_culture()
    {
        using var sp = fixture.CreateServices();
        var erp = sp.CreateScope().ServiceProvider.GetRequiredService<IErpService>();
        var culture = CultureInfo.CurrentCulture;
        // A culture with the separators swapped makes "12.50" read as a different number if an
        // amount is formatted or parsed with the current culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        CultureInfo.CurrentCulture = comma;
        try
        {
            // Account 1005 starts at 0, so a 12.50 cash receipt leaves it at −12.50.
            var cash = await erp.CreateTransactionAsync(Payment("PAY-5", "CASH", 12.50m, rrn: null, account: "1005"));

            Assert.Equal(12.50m, cash.Value.BookedAmount);
            Assert.Equal(-12.50m, fixture.Ledger.BalanceOf("1005"));
        }
        finally
        {
            // The culture is restored in finally so that later code on the thread does not inherit
            // the comma format.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Account_lookup_debtor_balances_and_currency_rates_come_from_the_feeds()
    {
        using var sp = fixture.CreateServices();
        var scope = sp.CreateScope().ServiceProvider;
        var balances = scope.GetRequiredKeyedService<IErpDebtorBalanceFeed>(Provider);
        var rates = scope.GetRequiredKeyedService<IErpCurrencyRateFeed>(Provider);

        // A range whose start and end are both 1002 returns just that account; its ResumeFrom is
        // 1003, the next seeded account.
        var lookup = await balances.GetDebtorBalancesStreamAsync(new ErpDebtorBalanceFilterDto { StartAccount = "1002", EndAccount = "1002" }).ToListAsync();
        // With credit and zero balances excluded, 1002 (2650) stays, 1003 (0) is dropped and 1004
        // (−40) is dropped.
        var owing = await balances.GetDebtorBalancesStreamAsync(new ErpDebtorBalanceFilterDto
            { StartAccount = "1002", EndAccount = "1004", IncludeCredit = false, IncludeZeroBalance = false }).ToListAsync();
        var table = await rates.GetCurrencyRatesAsync();

        var account = Assert.Single(lookup);
        Assert.Equal(("000000001002", "B. Ncube", 2650m, "ZWG", "1003"), (account.AccountNumber, account.CustomerName, account.Balance, account.CurrencyCode, account.ResumeFrom));
        Assert.Equal(["000000001002"], owing.Select(b => b.AccountNumber));
        // The table holds USD at 1 as the base plus the seeded ZWG rate of 26.5.
        Assert.Equal([("USD", 1m), ("ZWG", 26.5m)], table.Select(r => (r.CurrencyCode, r.Rate)));
        Assert.All(table, r => Assert.Equal("USD", r.BaseCurrency));
    }

    [Fact]
    public async Task Statement_currencies_billing_periods_and_statements_for_an_account_range()
    {
        using var sp = fixture.CreateServices();
        var erp = sp.CreateScope().ServiceProvider.GetRequiredService<IErpService>();

        var currencies = await erp.GetStatementCurrenciesAsync();
        var periods = await erp.GetBillingPeriodsAsync();
        var latest = await erp.GetLatestBillingPeriodAsync("ZWG");
        var single = await erp.GenerateStatementAsync("1002", Year, Month, "ZWG");
        // ExcludeZeroBalance drops only 1003. Account 1004's −40 credit still gets a statement and
        // shows as its arrears balance.
        var range = await erp.GetStatementsStreamAsync(new ErpStatementFilterDto
            { StartAccountNumber = "1002", EndAccountNumber = "1004", PeriodYear = Year, PeriodMonth = Month, ExcludeZeroBalance = true }).ToListAsync();

        Assert.Empty(currencies.Value);
        // Two periods are seeded: the previous month and the current one.
        Assert.Equal(2, periods.Value.Count);
        Assert.Equal((Year, Month), (latest.Value.Year, latest.Value.Month));
        // ErpPeriod is year × 100 + month; for example, March 2026 gives 202603.
        Assert.Equal((2650m, "ZWG", Year * 100 + Month), (single.Value.TotalAmount, single.Value.CurrencyCode, single.Value.ErpPeriod));
        Assert.Equal(["000000001002", "000000001004"], range.Select(s => s.AccountNumber));
        Assert.Equal(-40m, range[1].ArrearsBalance);
        // An empty end account makes the stream throw once it is enumerated, rather than returning
        // an error result.
        await Assert.ThrowsAsync<ErpStatementStreamException>(() =>
            erp.GetStatementsStreamAsync(new ErpStatementFilterDto { StartAccountNumber = "1002", EndAccountNumber = "", PeriodYear = Year, PeriodMonth = Month }).ToListAsync().AsTask());
    }

    [Fact]
    public async Task Settlement_legs_post_as_bank_receipts_and_a_repost_finds_them()
    {
        using var sp = fixture.CreateServices();
        var poster = sp.CreateScope().ServiceProvider.GetRequiredKeyedService<IErpSettlementPoster>(Provider);
        // One settlement with two legs, a net of 950 and a fee of 50, both credited to the same
        // account.
        var settlement = new ErpSettlementPostingRequest
        {
            SettlementId = Guid.NewGuid(), Currency = "USD",
            Legs =
            [
                new ErpSettlementLegRequest { Leg = SettlementLeg.Net, Reference = "STL-1-NET", Amount = 950m, IncomeCode = "NETINC", CreditAccount = "9100/001", Description = "Card settlement net" },
                new ErpSettlementLegRequest { Leg = SettlementLeg.Fee, Reference = "STL-1-FEE", Amount = 50m, IncomeCode = "FEEINC", CreditAccount = "9100/001", Description = "Card settlement fee" },
            ],
        };

        var posted = await poster.PostSettlementAsync(settlement);
        // Posting the same settlement again returns the same references, and each leg is marked
        // AlreadyExisted.
        var reposted = await poster.PostSettlementAsync(settlement);
        // A reference that was never posted gives the shared LegNotFound error code.
        var missing = await poster.FindSettlementLegAsync(new ErpSettlementLegLookup { Leg = SettlementLeg.Net, Reference = "STL-X", Currency = "USD" });

        Assert.Equal(2, posted.Value.Count);
        Assert.Equal(posted.Value.Select(l => l.ErpReference), reposted.Value.Select(l => l.ErpReference));
        Assert.All(reposted.Value, l => Assert.True(l.AlreadyExisted));
        Assert.Equal("Erp.Settlement.LegNotFound", missing.FirstError.Code);
    }

    [Fact]
    public async Task Payslip_service_lists_current_employees_and_builds_a_payslip()
    {
        using var sp = fixture.CreateServices();
        var payslips = sp.CreateScope().ServiceProvider.GetRequiredKeyedService<IPayslipService>(Provider);

        // Only employee 501 is listed. The seeded 502 has a leaving date and is refused a payslip,
        // and 601 is not listed either.
        var employees = await payslips.GetEmployeeListAsync();
        var slip = await payslips.GetPayslipAsync("501", Year, Month);
        var leaver = await payslips.GetPayslipAsync("502", Year, Month);

        Assert.Equal(["501"], employees.Value);
        // Net pay is gross minus deductions: 1500 − 225 = 1275, taken from the two seeded pay
        // items.
        Assert.Equal((1500m, 225m, 1275m, "t.sibanda@example.org"), (slip.Value.GrossPay, slip.Value.TotalDeductions, slip.Value.NetPay, slip.Value.EmployeeEmail));
        Assert.Equal(2, slip.Value.Lines.Count);
        Assert.Equal(ErrorType.NotFound, leaver.FirstError.Type);
    }

    [Fact]
    public async Task A_server_whose_schema_is_behind_holds_the_provider()
    {
        using var sp = fixture.CreateServices();
        var scope = sp.CreateScope().ServiceProvider;
        // The interceptor's setting is static, so it is cleared in finally to keep other tests
        // from seeing a schema that is behind.
        GateInterceptor.SchemaBehindCommand = "dalrofen-db upgrade";
        try
        {
            // The call throws ErpProviderHeldException, and the hold records the command taken
            // from the server.
            await Assert.ThrowsAsync<ErpProviderHeldException>(() => scope.GetRequiredService<IErpService>().GetBillingPeriodsAsync());
            Assert.Equal("dalrofen-db upgrade", scope.GetRequiredService<IErpProviderHold>().Current!.FixCommand);
        }
        finally
        {
            GateInterceptor.SchemaBehindCommand = null;
        }
    }
}
