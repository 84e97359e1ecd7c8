// Stand-in for the Sage Evolution company databases behind the bridge: customers and their invoices (seeded from
// sage-ledger.json), receipts booked and allocated oldest-first, monthly statements, billing periods and GL
// settlement journals, all kept in memory and computed from what was sent.
using System.Globalization;
using System.Text.Json;
using Telvonex.SagePastel.Bridge.Contracts.Models;
using Telvonex.SagePastel.Bridge.Host.Hosting;

namespace SagePastelBridge;

internal sealed class SageLedger
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly BridgeConfig _config;
    private readonly List<Customer> _customers;
    private readonly List<Invoice> _invoices;
    private readonly List<Receipt> _receipts = [];
    private readonly List<(string Database, string Reference, string GlId)> _journal = [];
    private DateTime? _lastSdkCallUtc;

    public SageLedger(BridgeConfig config, string seedPath)
    {
        _config = config;
        var seed = File.Exists(seedPath) ? JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Json) : null;
        _customers = seed?.Customers ?? [];
        _invoices = seed?.Invoices ?? [];
        foreach (var invoice in _invoices) invoice.Open = invoice.Amount;
    }

    private BridgeConfig.PastelSection Pastel => _config.Pastel;

    // The stand-in has no Sage SDK to validate the licence keys against, so it never holds a valid licence.
    public static bool SdkLicenceValid => false;

    public HealthResponse Health()
    {
        return new HealthResponse
        {
            Status = "ok",
            SqlReachable = true,
            SdkLicenceValid = SdkLicenceValid,
            LastSuccessfulSdkCallUtc = _lastSdkCallUtc,
            Currencies = [.. Currencies()],
            CurrencyMode = Pastel.CurrencyMode.ToString(),
        };
    }

    /// <summary>One company database per currency lists its databases; otherwise the currencies the debtors hold.</summary>
    public List<string> Currencies() => Pastel.CurrencyMode == CurrencyMode.DatabasePerCurrency
        ? [.. Pastel.Databases.Keys.Order(StringComparer.Ordinal)]
        : [.. _customers.Select(c => c.Currency).Append(Pastel.HomeCurrencyCode)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal)];

    public object CreateReceipt(string paymentId, CreateTransactionRequest request)
    {
        lock (_gate)
        {
            // A retried create answers with the receipt the first call booked.
            if (_receipts.FirstOrDefault(r => r.PaymentId == paymentId) is { } existing)
                return existing.ToCreateResponse();

            if (FindCustomer(request.AccountNumber) is not { } customer)
                return BridgeHost.Fail(404, "Sage.UnknownAccount", $"No debtor '{request.AccountNumber}' in {Pastel.CompanyDatabase}");
            if (request.Amount <= 0)
                return BridgeHost.Fail(422, "Sage.InvalidAmount", "A receipt amount must be positive");

            var booked = request.Amount;
            if (!string.Equals(request.Currency, customer.Currency, StringComparison.OrdinalIgnoreCase))
            {
                if (Pastel.CrossCurrencyTender == CrossCurrencyTenderPolicy.Refuse)
                    return BridgeHost.Fail(422, "Sage.CrossCurrencyRefused",
                        $"Tender in {request.Currency} for a {customer.Currency} debtor is refused (Pastel.CrossCurrencyTender = Refuse)");
                if (request.ExchangeRate is not > 0)
                    return BridgeHost.Fail(422, "Sage.NoExchangeRate", $"Converting {request.Currency} to {customer.Currency} needs an exchange rate");
                booked = Math.Round(request.Amount * request.ExchangeRate.Value, 2, MidpointRounding.AwayFromZero);
            }

            var route = Pastel.ResolveRoute(customer.AccountNumber, request.Currency);
            if (route.IsRefused)
                return BridgeHost.Fail(422, "Sage.RouteRefused", route.Refusal!);

            var number = _receipts.Count + 1;
            var receipt = new Receipt(paymentId, number.ToString("D6", CultureInfo.InvariantCulture),
                $"{Pastel.BatchCodePrefix}{number:D6}", request, customer, booked, route, DateTimeOffset.UtcNow);
            _receipts.Add(receipt);
            return receipt.ToCreateResponse();
        }
    }

    /// <summary>Updates the receipt's batch into the ledger: allocates it oldest invoice first when AutoAllocate.</summary>
    public object PostReceipt(string erpTransactionId)
    {
        lock (_gate)
        {
            if (_receipts.FirstOrDefault(r => r.Id == erpTransactionId) is not { } receipt)
                return BridgeHost.Fail(404, "Sage.UnknownReceipt", $"No receipt '{erpTransactionId}'");

            if (receipt.PostedAt is null)
            {
                receipt.PostedAt = DateTimeOffset.UtcNow;
                _lastSdkCallUtc = receipt.PostedAt.Value.UtcDateTime;
                var left = receipt.Booked;
                var open = _invoices.Where(i => Same(i.AccountNumber, receipt.Customer.AccountNumber) && i.Open > 0).OrderBy(i => i.Date);
                foreach (var invoice in Pastel.AutoAllocate ? open : Enumerable.Empty<Invoice>())
                {
                    if (left <= 0) break;
                    var part = Math.Min(left, invoice.Open);
                    invoice.Open -= part;
                    left -= part;
                    receipt.Allocations.Add((invoice.Reference, part));
                }
            }

            return new PostTransactionResponse
            {
                Success = true,
                PostingReference = $"{receipt.Route.TransactionCode} {receipt.Reference}",
                PostedAt = receipt.PostedAt.Value,
            };
        }
    }

    public object FindByPayment(string paymentId)
    {
        lock (_gate)
            return _receipts.FirstOrDefault(r => r.PaymentId == paymentId) is { } r
                ? Full(r)
                : BridgeHost.Fail(404, "Sage.UnknownPayment", $"No receipt carries payment '{paymentId}'");
    }

    public object FindReceipt(string erpTransactionId)
    {
        lock (_gate)
            return _receipts.FirstOrDefault(r => r.Id == erpTransactionId) is { } r
                ? Full(r)
                : BridgeHost.Fail(404, "Sage.UnknownReceipt", $"No receipt '{erpTransactionId}'");
    }

    public object Statement(string account, int year, int month, string? currency)
    {
        lock (_gate)
        {
            if (FindCustomer(account) is not { } customer)
                return BridgeHost.Fail(404, "Sage.UnknownAccount", $"No debtor '{account}'");
            if (!string.IsNullOrWhiteSpace(currency) && !Same(currency, customer.Currency))
                return BridgeHost.Fail(404, "Sage.NoStatement", $"Debtor '{account}' keeps no {currency} account");
            if (year < 1 || month is < 1 or > 12)
                return BridgeHost.Fail(400, "Sage.InvalidPeriod", $"No period {year}-{month}");

            var s = Build(customer, year, month);
            return new StatementResponse
            {
                AccountNumber = customer.AccountNumber,
                StatementPeriod = $"{year:D4}-{month:D2}",
                StatementDate = s.End,
                Balance = s.Closing,
                Transactions = [.. s.Lines.Select(l => new CreateTransactionResponse
                {
                    Success = true, ErpTransactionId = l.Reference, ErpReference = l.Reference, IsPosted = true, ProcessedAt = l.Date,
                })],
                StatementJsonData = JsonSerializer.Serialize(new { s.Opening, s.Lines, s.Closing }, Json),
                TransactionCount = s.Lines.Count,
                TotalAmount = s.Closing,
                ErpDueDate = s.DueDate,
                CurrencyCode = customer.Currency,
                ErpPeriod = year * 100 + month,
            };
        }
    }

    public StatementsResponse Statements(StatementsQueryRequest q)
    {
        lock (_gate)
        {
            var today = DateTime.UtcNow;
            var (year, month) = q.PeriodYear > 0 && q.PeriodMonth is >= 1 and <= 12 ? (q.PeriodYear, q.PeriodMonth) : (today.Year, today.Month);
            var rows = _customers
                .Where(c => string.IsNullOrWhiteSpace(q.Currency) || Same(c.Currency, q.Currency))
                .Where(c => string.IsNullOrWhiteSpace(q.AccountNumber) || Same(c.AccountNumber, q.AccountNumber))
                .Where(c => q.AccountNumbers is not { Count: > 0 } || q.AccountNumbers.Contains(c.AccountNumber, StringComparer.OrdinalIgnoreCase))
                .Where(c => string.IsNullOrWhiteSpace(q.StartAccountNumber) || string.CompareOrdinal(c.AccountNumber, q.StartAccountNumber) >= 0)
                .Where(c => string.IsNullOrWhiteSpace(q.EndAccountNumber) || string.CompareOrdinal(c.AccountNumber, q.EndAccountNumber) <= 0)
                .OrderBy(c => c.AccountNumber, StringComparer.Ordinal)
                .Select(c => (Customer: c, S: Build(c, year, month)))
                .Where(x => !q.ExcludeZeroBalance || x.S.Closing != 0)
                .Where(x => q.MinimumBalance is null || x.S.Closing >= q.MinimumBalance)
                .Where(x => !q.RequireTransactionActivity || x.S.Lines.Count > 0)
                .Take(q.MaxResults is > 0 ? q.MaxResults.Value : int.MaxValue)
                .ToList();

            var remaining = rows.Where(x => string.IsNullOrEmpty(q.AfterAccount) || string.CompareOrdinal(x.Customer.AccountNumber, q.AfterAccount) > 0).ToList();
            var page = remaining.Take(q.PageSize > 0 ? q.PageSize : 250).ToList();
            var summaries = page.Select(x => new StatementSummary
            {
                AccountNumber = x.Customer.AccountNumber,
                CustomerName = x.Customer.Name,
                StatementDate = x.S.End,
                // As the consumers read a summary: the amount due, its current (not overdue) part, and the arrears.
                TotalAmount = x.S.Closing,
                CurrentBalance = x.S.Closing - Math.Max(0, x.S.Opening - x.S.Payments),
                ArrearsBalance = Math.Max(0, x.S.Opening - x.S.Payments),
                TransactionCount = x.S.Lines.Count,
                StatementJsonData = JsonSerializer.Serialize(new { x.S.Opening, x.S.Lines, x.S.Closing }, Json),
                ErpDueDate = x.S.DueDate,
                CurrencyCode = x.Customer.Currency,
                ErpPeriod = year * 100 + month,
            }).ToList();

            return new StatementsResponse
            {
                Statements = summaries,
                NextAfterAccount = remaining.Count > page.Count ? page[^1].Customer.AccountNumber : null,
                TotalCount = rows.Count,
                TotalAmount = summaries.Sum(s => s.TotalAmount),
                PeriodStart = new DateTime(year, month, 1),
                PeriodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month)),
                GeneratedAt = DateTime.UtcNow,
            };
        }
    }

    /// <summary>The months that hold invoices (in one currency when given), newest first.</summary>
    public List<BillingPeriod> BillingPeriods(string? currency)
    {
        lock (_gate)
            return [.. _invoices
                .Where(i => string.IsNullOrWhiteSpace(currency) || Same(FindCustomer(i.AccountNumber)?.Currency, currency))
                .GroupBy(i => (i.Date.Year, i.Date.Month))
                .OrderByDescending(g => g.Key)
                .Select(g => new BillingPeriod
                {
                    Period = $"{g.Key.Year:D4}{g.Key.Month:D2}",
                    Description = new DateTime(g.Key.Year, g.Key.Month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                    StartDate = new DateTime(g.Key.Year, g.Key.Month, 1),
                    EndDate = new DateTime(g.Key.Year, g.Key.Month, DateTime.DaysInMonth(g.Key.Year, g.Key.Month)),
                    BillDate = g.Max(i => i.Date),
                    DueDate = g.Max(i => i.DueDate),
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                })];
    }

    /// <summary>Books each leg once per company database; a batch with one bad leg books nothing.</summary>
    public object PostJournal(SettlementJournalRequest request)
    {
        lock (_gate)
        {
            if (Database(request.Currency) is not { } database)
                return BridgeHost.Fail(422, "Sage.NoDatabase", $"No company database keeps {request.Currency}");
            if (request.Legs.FirstOrDefault(l => l.Amount <= 0 || string.IsNullOrWhiteSpace(l.DebitGlAccount) || string.IsNullOrWhiteSpace(l.CreditGlAccount)) is { } bad)
                return BridgeHost.Fail(422, "Sage.InvalidLeg", $"Leg '{bad.Reference}' needs a positive amount and both GL accounts");

            var results = new List<SettlementJournalLegResult>();
            foreach (var leg in request.Legs)
            {
                var existing = _journal.FirstOrDefault(j => j.Database == database && Same(j.Reference, leg.Reference));
                var glId = existing.GlId ?? (_journal.Count + 1).ToString(CultureInfo.InvariantCulture);
                if (existing.GlId is null) _journal.Add((database, leg.Reference, glId));
                results.Add(new SettlementJournalLegResult { Reference = leg.Reference, AlreadyPosted = existing.GlId is not null, GlTransactionId = glId });
            }

            _lastSdkCallUtc = DateTime.UtcNow;
            return new SettlementJournalResponse { Legs = results, CompanyDatabase = database };
        }
    }

    public object FindJournalLeg(string reference, string currency)
    {
        lock (_gate)
        {
            var database = Database(currency);
            var found = _journal.FirstOrDefault(j => j.Database == database && Same(j.Reference, reference));
            return found.GlId is null
                ? BridgeHost.Fail(404, "Sage.UnknownLeg", $"No settlement leg '{reference}' in {database ?? currency}")
                : new SettlementJournalLegResult { Reference = found.Reference, AlreadyPosted = true, GlTransactionId = found.GlId };
        }
    }

    private string? Database(string currency) => Pastel.CurrencyMode == CurrencyMode.DatabasePerCurrency
        ? Pastel.Databases.TryGetValue(currency, out var db) ? db.CompanyDatabase : null
        : Pastel.CompanyDatabase;

    private Customer? FindCustomer(string? account) => _customers.FirstOrDefault(c => Same(c.AccountNumber, account?.Trim()));

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private StatementFigures Build(Customer customer, int year, int month)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        var entries = _invoices.Where(i => Same(i.AccountNumber, customer.AccountNumber))
            .Select(i => new StatementLine(i.Date, i.Reference, i.Description, i.Amount, 0, 0))
            .Concat(_receipts.Where(r => r.PostedAt is not null && Same(r.Customer.AccountNumber, customer.AccountNumber))
                .Select(r => new StatementLine(r.Request.TransactionDate.Date, r.Reference, "Receipt " + r.Request.PaymentMethod, 0, r.Booked, 0)))
            .OrderBy(l => l.Date).ToList();

        var opening = entries.Where(l => l.Date < start).Sum(l => l.Debit - l.Credit);
        var balance = opening;
        var lines = new List<StatementLine>();
        foreach (var l in entries.Where(l => l.Date >= start && l.Date <= end))
        {
            balance += l.Debit - l.Credit;
            lines.Add(l with { Balance = balance });
        }

        var due = _invoices.Where(i => Same(i.AccountNumber, customer.AccountNumber) && i.Date >= start && i.Date <= end).Max(i => i.DueDate);
        return new StatementFigures(end, opening, lines, balance, lines.Sum(l => l.Debit), lines.Sum(l => l.Credit), due);
    }

    private FullTransactionResponse Full(Receipt r)
    {
        var lines = r.Allocations.Select((a, i) => new LineDetail
        {
            ServiceType = "Allocation", Description = "Allocated to " + a.Invoice, Amount = a.Amount,
            GLAccount = Pastel.ArGlAccountCode, AllocationTarget = a.Invoice, LineNumber = i + 1,
        }).ToList();
        var unallocated = r.Booked - r.Allocations.Sum(a => a.Amount);
        if (unallocated > 0)
            lines.Add(new LineDetail { ServiceType = "OnAccount", Description = "Unallocated", Amount = unallocated, GLAccount = Pastel.ArGlAccountCode, LineNumber = lines.Count + 1 });

        return new FullTransactionResponse
        {
            ReceiptInfo = new ReceiptDetail
            {
                TransactionId = r.Id, TotalAmount = r.Booked, Currency = r.Customer.Currency,
                TransactionDate = r.Request.TransactionDate, PaymentMethod = r.Request.PaymentMethod ?? string.Empty,
                MachineNumber = r.Request.MachineNumber, OperatorCode = r.Request.OperatorCode, ReceiptReference = r.Reference,
                ExternalReference = r.Request.RRN ?? r.Request.ExternalReference, Description = r.Request.Description,
            },
            Customer = new CustomerDetail
            {
                AccountNumber = r.Customer.AccountNumber, Name = r.Customer.Name, Address = r.Customer.Address ?? new(),
                Contact = r.Customer.Email is null ? null : new ContactDetail { Email = r.Customer.Email },
                TaxRegistration = r.Customer.VatRegistrationNumber is null ? null : new TaxRegistrationDetail { VatRegistrationNumber = r.Customer.VatRegistrationNumber },
            },
            LineItems = lines,
            AuditInfo = new AuditDetail
            {
                CreatedDate = r.CreatedAt, PostedDate = r.PostedAt, Status = r.PostedAt is null ? "Unposted" : "Posted",
                ProcessingLocation = Database(r.Customer.Currency) ?? Pastel.CompanyDatabase,
                AuditFields = new() { ["SoltevikPaymentId"] = r.PaymentId, ["TransactionCode"] = r.Route.TransactionCode, ["Route"] = r.Route.Source },
            },
        };
    }

    private sealed record Seed(List<Customer>? Customers, List<Invoice>? Invoices);

    private sealed record Customer(string AccountNumber, string Name, string Currency, AddressDetail? Address, string? Email, string? VatRegistrationNumber);

    private sealed record Invoice(string AccountNumber, string Reference, DateTime Date, DateTime? DueDate, decimal Amount, string Description)
    {
        public decimal Open { get; set; }
    }

    private sealed record Receipt(string PaymentId, string Id, string Reference, CreateTransactionRequest Request, Customer Customer,
        decimal Booked, BridgeConfig.ReceiptRoute Route, DateTimeOffset CreatedAt)
    {
        public DateTimeOffset? PostedAt { get; set; }
        public List<(string Invoice, decimal Amount)> Allocations { get; } = [];

        public CreateTransactionResponse ToCreateResponse() => new()
        {
            Success = true, ErpTransactionId = Id, ErpReference = Reference, IsPosted = PostedAt is not null, ProcessedAt = CreatedAt,
        };
    }

    private sealed record StatementLine(DateTime Date, string Reference, string Description, decimal Debit, decimal Credit, decimal Balance);

    private sealed record StatementFigures(DateTime End, decimal Opening, List<StatementLine> Lines, decimal Closing, decimal Charges, decimal Payments, DateTime? DueDate);
}
