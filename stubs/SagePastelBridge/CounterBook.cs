// Stand-in for the Sage Pastel bridge's counter ledger (the kernel's IErpCounterLedger as CalvoRia.ErpPlugin.Sage's SageCounterLedger
// reaches it over CounterLedgerRoutes): debtors and their open invoices come from sage-ledger.json, funds, receipt
// routes and service tax classes from BridgeConfig. Counter postings (Debit / Receipt / Refund) are booked in memory
// once per reference; allocations settle the bills they name, the rest is unapplied credit; every booking appends
// its account to the change log that the standing feed pages through.
using System.Globalization;
using System.Text.Json;
using Telvonex.SagePastel.Bridge.Contracts;
using Telvonex.SagePastel.Bridge.Host.Hosting;
using static SagePastelBridge.BridgeHost;

namespace SagePastelBridge;

internal static class CounterLedgerEndpoints
{
    public static void MapCounterLedger(this WebApplication app, BridgeConfig config, string seedPath)
    {
        var book = new CounterBook(config, seedPath);
        app.MapGet(CounterLedgerRoutes.Debtors, (string? after, int? limit) => Answer(book.Debtors(after, Math.Clamp(limit ?? 500, 1, 5000))));
        app.MapGet(CounterLedgerRoutes.Services, () => Answer(book.Services()));
        app.MapGet(CounterLedgerRoutes.Routes, () => Answer(book.Routes()));
        app.MapGet(CounterLedgerRoutes.Standing, (string accountNumber, string? currency) => Answer(book.Standing(accountNumber, currency)));
        app.MapGet(CounterLedgerRoutes.Changes, (string? cursor) => Answer(book.Changes(cursor)));
        app.MapPost(CounterLedgerRoutes.Postings, (CounterPosting posting) => Answer(book.Post(posting))).SdkWrite();
        app.MapGet(CounterLedgerRoutes.Posting, (string reference) => Answer(book.Find(reference)));
    }
}

internal sealed record CounterAllocation(string BillId, decimal Amount);

internal sealed record CounterPosting(string Kind, string Reference, string AccountNumber, string Currency, decimal Amount, DateTimeOffset Date,
    string? Description, string? Provider, string? Location, string? ServiceCode, List<CounterAllocation>? Allocations);

internal sealed class CounterBook
{
    private const int ChangePage = 100;
    private readonly object _gate = new();
    private readonly BridgeConfig.PastelSection _pastel;
    private readonly List<Debtor> _debtors;
    private readonly List<Bill> _bills;
    private readonly Dictionary<string, Booking> _bookings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _credit = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _changes;
    private int _next;

    public CounterBook(BridgeConfig config, string seedPath)
    {
        _pastel = config.Pastel;
        var seed = File.Exists(seedPath)
            ? JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        _debtors = [.. (seed?.Customers ?? []).OrderBy(d => d.AccountNumber, StringComparer.OrdinalIgnoreCase)];
        _bills = [.. (seed?.Invoices ?? []).Select(i => new Bill(i.Reference, i.AccountNumber, i.Reference, i.Date, string.Empty, i.Description, i.Amount) { Open = i.Amount })];
        _changes = [.. _debtors.Select(d => d.AccountNumber)];
    }

    public object Debtors(string? after, int limit)
    {
        lock (_gate)
        {
            var rest = _debtors.Where(d => after is null || string.Compare(d.AccountNumber, after, StringComparison.OrdinalIgnoreCase) > 0).ToList();
            var page = rest.Take(limit).Select(d => new
            {
                d.AccountNumber, d.Name, CurrencyCode = Currency(d), Fund = _pastel.ExtractFund(d.AccountNumber),
                TaxNumber = d.VatRegistrationNumber, d.Email, IsBalanceForward = false,
            }).ToList();
            return new { Items = page, NextAfter = rest.Count > limit ? page[^1].AccountNumber : null };
        }
    }

    public object Services() => _pastel.Tax.ServiceTaxClasses.Keys.Where(k => k != "*").Order(StringComparer.OrdinalIgnoreCase).Select(code =>
    {
        var (taxClass, rate) = _pastel.Tax.ClassifyService(code);
        var fund = _pastel.ExtractFund(code);
        return new { Code = code, Description = code, Fund = fund is not null && _pastel.Funds.ContainsKey(fund) ? fund : null, TaxClass = taxClass.ToString(), TaxRatePercent = rate };
    }).ToList();

    public object Routes() => _pastel.ReceiptRoutes.Select(r => new { r.Provider, r.Currency, r.Fund, r.Location }).ToList();

    public object Standing(string account, string? currency)
    {
        lock (_gate)
        {
            if (FindDebtor(account) is not { } debtor)
                return Fail(404, "Sage.UnknownAccount", $"No debtor '{account}'");
            if (!string.IsNullOrWhiteSpace(currency) && !Same(currency, Currency(debtor)))
                return Fail(404, "Sage.NoBalanceInCurrency", $"Debtor '{account}' holds its balance in {Currency(debtor)}, not {currency}");

            var open = _bills.Where(b => Same(b.Account, debtor.AccountNumber) && b.Open > 0).OrderBy(b => b.Date).ToList();
            var credit = _credit.GetValueOrDefault(debtor.AccountNumber);
            return new
            {
                debtor.AccountNumber, CurrencyCode = Currency(debtor), Balance = open.Sum(b => b.Open) - credit, UnappliedCredit = credit,
                Source = "sage-pastel", AsAt = DateTimeOffset.UtcNow,
                Items = open.Select(b => new { BillId = b.Id, b.Date, b.Reference, b.ServiceCode, Service = b.Description, b.Amount, Paid = b.Amount - b.Open, Owed = b.Open }).ToList(),
            };
        }
    }

    public object Changes(string? cursor)
    {
        lock (_gate)
        {
            if (!int.TryParse(string.IsNullOrEmpty(cursor) ? "0" : cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var from) || from > _changes.Count)
                return Fail(400, "Sage.BadCursor", $"Unknown change-log cursor '{cursor}'");
            var page = _changes.Skip(from).Take(ChangePage).ToList();
            var next = from + page.Count;
            return new { Accounts = page.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), Cursor = next.ToString(CultureInfo.InvariantCulture), HasMore = next < _changes.Count };
        }
    }

    public object Post(CounterPosting p)
    {
        lock (_gate)
        {
            if (_bookings.TryGetValue(p.Reference, out var done))
                return new { p.Reference, ErpTransactionId = done.Id, AlreadyPosted = true };
            if (string.IsNullOrWhiteSpace(p.Reference) || p.Amount <= 0)
                return Fail(422, "Sage.Rejected", "A posting needs a reference and a positive amount");
            if (FindDebtor(p.AccountNumber) is not { } debtor)
                return Fail(422, "Sage.UnknownAccount", $"No debtor '{p.AccountNumber}' in {_pastel.CompanyDatabase}");
            if (!Same(p.Currency, Currency(debtor)))
                return Fail(422, "Sage.RateMissing", $"No exchange rate from {p.Currency} to {Currency(debtor)} for {p.Date:yyyy-MM-dd}");

            var id = "CTR" + (++_next).ToString("D6", CultureInfo.InvariantCulture);
            switch (p.Kind)
            {
                case "Debit":
                    var code = (p.ServiceCode ?? string.Empty).Trim();
                    if (!_pastel.Tax.ServiceTaxClasses.ContainsKey(code) && !_pastel.Tax.ServiceTaxClasses.ContainsKey("*"))
                    {
                        _next--;
                        return Fail(422, "Sage.UnknownService", $"Service code '{code}' is not on the ledger");
                    }

                    _bills.Add(new Bill(id, debtor.AccountNumber, p.Reference, p.Date.UtcDateTime, code, p.Description ?? code, p.Amount) { Open = p.Amount });
                    break;
                case "Receipt" or "Refund":
                    var route = _pastel.ReceiptRoutes.Count == 0 ? null : _pastel.ResolveRoute(debtor.AccountNumber, p.Currency, p.Provider, p.Location);
                    var allocations = p.Allocations ?? [];
                    var refusal = route is { IsRefused: true } ? Fail(422, "Sage.NoRoute", route.Refusal!)
                        : allocations.Sum(a => a.Amount) > p.Amount ? Fail(422, "Sage.OverAllocated", $"{p.Reference} allocates more than it receives")
                        : allocations.FirstOrDefault(a => _bills.FirstOrDefault(b => b.Id == a.BillId && Same(b.Account, debtor.AccountNumber)) is not { } bill
                            || bill.Open < a.Amount) is { } bad
                            ? Fail(422, "Sage.UnknownBill", $"{p.Reference}: bill '{bad.BillId}' of {debtor.AccountNumber} is not open for {bad.Amount}")
                        : null;
                    if (refusal is not null)
                    {
                        _next--;
                        return refusal;
                    }

                    foreach (var a in allocations)
                        _bills.First(b => b.Id == a.BillId).Open -= a.Amount;
                    var unapplied = p.Amount - allocations.Sum(a => a.Amount);
                    _credit[debtor.AccountNumber] = _credit.GetValueOrDefault(debtor.AccountNumber) + (p.Kind == "Refund" ? -p.Amount : unapplied);
                    break;
                default:
                    _next--;
                    return Fail(422, "Sage.Rejected", $"Unknown posting kind '{p.Kind}'");
            }

            _bookings[p.Reference] = new Booking(id, p.Amount, p.Currency);
            _changes.Add(debtor.AccountNumber);
            return new { p.Reference, ErpTransactionId = id, AlreadyPosted = false };
        }
    }

    public object Find(string reference)
    {
        lock (_gate)
        {
            return _bookings.TryGetValue(reference, out var b)
                ? new { Reference = reference, ErpTransactionId = b.Id, b.Amount, b.Currency }
                : Fail(404, "Sage.NotPosted", $"Nothing is posted under '{reference}'");
        }
    }

    private Debtor? FindDebtor(string? account) => _debtors.FirstOrDefault(d => Same(d.AccountNumber, account?.Trim()));

    private string Currency(Debtor d) => string.IsNullOrWhiteSpace(d.Currency) ? _pastel.HomeCurrencyCode : d.Currency;

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed record Seed(List<Debtor>? Customers, List<SeedInvoice>? Invoices);

    private sealed record Debtor(string AccountNumber, string Name, string? Currency, string? Email, string? VatRegistrationNumber);

    private sealed record SeedInvoice(string AccountNumber, string Reference, DateTime Date, decimal Amount, string Description);

    private sealed record Bill(string Id, string Account, string Reference, DateTime Date, string ServiceCode, string Description, decimal Amount)
    {
        public decimal Open { get; set; }
    }

    private sealed record Booking(string Id, decimal Amount, string Currency);
}
