// Stand-in for the Dalrofen ERP's books (outside server): debtor accounts with their entries, receipts, currency
// rates, billing periods and payroll, kept in memory. Receipts post credits to the accounts they allocate to, so
// balances, statements and lookups are computed from what the callers sent.
using System.Globalization;
using Grpc.Core;
using Telvonex.Dalrofen.GrpcService.Common;
using Telvonex.Dalrofen.GrpcService.Debtors;
using Telvonex.Dalrofen.GrpcService.HumanResources;
using Telvonex.Dalrofen.GrpcService.Receipting;

namespace DalrofenErp;

/// <summary>Seed data for a ledger (configuration section "Ledger" or built in code).</summary>
public sealed class LedgerSeed
{
    public string BaseCurrency { get; set; } = "USD";
    public int MachineNumber { get; set; } = 1;
    public string OperatorCode { get; set; } = "SYNC";
    public List<RateSeed> Rates { get; set; } = [];
    public Dictionary<string, decimal> VatRates { get; set; } = [];
    public List<AccountSeed> Accounts { get; set; } = [];
    public List<PeriodSeed> BillingPeriods { get; set; } = [];
    public List<EmployeeSeed> Employees { get; set; } = [];
}

public sealed record RateSeed(string Code, string Description, decimal Rate);
public sealed record AccountSeed(string Number, string Name, string Currency, decimal Opening, bool PrintAccount = true);
public sealed record PeriodSeed(int Period, string CycleCode);
public sealed record PayItemSeed(int ItemCode, string Description, int Recon, double Amount);
public sealed record EmployeeSeed(int EmpCode, string FullName, string Email, string PayrollSystem, string Department,
    DateTime StartDate, List<PayItemSeed> Items, DateTime? LeaveDate = null);

public sealed class Ledger
{
    private sealed record Entry(DateTime Date, string Description, string Reference, decimal Amount);
    private sealed record Account(decimal Key, string Number, string Name, string Currency, bool PrintAccount, List<Entry> Entries)
    {
        public decimal Balance => Entries.Sum(e => e.Amount);
    }

    private readonly object _gate = new();
    private readonly SortedDictionary<decimal, Account> _accounts = new();
    private readonly List<ReceiptResponse> _receipts = [];
    private LedgerSeed _seed = new();
    private int _receiptNumber;
    private int _statementNumber;

    public void Seed(LedgerSeed seed)
    {
        lock (_gate)
        {
            _seed = seed;
            foreach (var a in seed.Accounts)
            {
                var entries = new List<Entry>();
                if (a.Opening != 0) entries.Add(new Entry(Now.AddMonths(-1), "Opening balance", "OPEN", a.Opening));
                _accounts[AccountKey(a.Number)] = new Account(AccountKey(a.Number), a.Number.PadLeft(12, '0'), a.Name, a.Currency, a.PrintAccount, entries);
            }
        }
    }

    /// <summary>Books a charge (debit) on an account, e.g. a monthly levy.</summary>
    public void Charge(string account, DateTime date, string description, decimal amount)
    {
        lock (_gate) Find(account).Entries.Add(new Entry(date, description, "INV", amount));
    }

    public decimal BalanceOf(string account)
    {
        lock (_gate) return Find(account).Balance;
    }

    private static DateTime Now => DateTime.UtcNow;

    // ---- Receipting ----

    public ReceiptResponse PostReceipt(string paymentType, IReadOnlyList<ReceiptLine> lines, string currency, Money? tendered,
        string externalReference, string receiptId, ChequeDetails? cheque = null)
    {
        lock (_gate)
        {
            if (lines.Count == 0) throw Fail(StatusCode.InvalidArgument, "A receipt needs at least one line.");
            if (string.IsNullOrWhiteSpace(currency)) throw Fail(StatusCode.InvalidArgument, "Currency code is required.");
            if (paymentType is "Card" or "Online" or "Bank" && string.IsNullOrWhiteSpace(externalReference))
                throw Fail(StatusCode.InvalidArgument, $"{paymentType} payments need an external reference.");
            if (!string.IsNullOrEmpty(externalReference) && _receipts.Any(r => r.ExternalReference == externalReference))
                throw Fail(StatusCode.AlreadyExists, $"A receipt with reference {externalReference} already exists.");
            if (!string.IsNullOrEmpty(receiptId) && _receipts.Any(r => r.ReceiptId == receiptId))
                throw Fail(StatusCode.AlreadyExists, $"Receipt {receiptId} already exists.");
            var exchangeRate = RateOf(currency);

            var now = Now;
            var receipt = new ReceiptResponse
            {
                ReceiptId = string.IsNullOrEmpty(receiptId) ? Guid.NewGuid().ToString() : receiptId,
                MachineNumber = _seed.MachineNumber,
                ReceiptNumber = _receiptNumber + 1,
                ReceiptDate = ToTimestamp(now),
                OperatorCode = _seed.OperatorCode,
                PaymentType = paymentType,
                Status = "Posted",
                ExternalReference = externalReference,
                CurrencyCode = currency,
                ExchangeRate = exchangeRate.ToString(CultureInfo.InvariantCulture),
                ChequeDetails = cheque,
            };
            var postings = new List<(Account Account, Entry Entry)>();
            decimal total = 0, vat = 0;
            foreach (var line in lines)
            {
                var amount = ParseAmount(line.Amount?.Amount, $"line {line.SequenceNumber}");
                var lineVat = _seed.VatRates.TryGetValue(line.IncomeCode ?? "", out var rate)
                    ? Math.Round(amount * rate / (100 + rate), 2) : 0m;
                var response = new ReceiptLineResponse
                {
                    ReceiptLineId = $"{receipt.ReceiptId}-{line.SequenceNumber}",
                    SequenceNumber = line.SequenceNumber,
                    IncomeCode = line.IncomeCode ?? "",
                    Description = line.Description ?? "",
                    Amount = ToMoney(amount, currency),
                    VatAmount = ToMoney(lineVat, currency),
                    TotalAmount = ToMoney(amount, currency),
                    CurrencyCode = currency,
                };
                var accountNumber = line.LineTypeCase switch
                {
                    ReceiptLine.LineTypeOneofCase.AutoAllocation => line.AutoAllocation.AccountNumber,
                    ReceiptLine.LineTypeOneofCase.Consumer => line.Consumer.AccountNumber,
                    _ => null,
                };
                if (accountNumber is not null)
                {
                    var account = Find(accountNumber);
                    response.AccountNumber = account.Number;
                    var posted = Math.Round(amount / exchangeRate * RateOf(account.Currency), 2);
                    postings.Add((account, new Entry(now, "Payment - thank you", $"RCT {receipt.ReceiptNumber}", -posted)));
                }
                else if (line.LineTypeCase == ReceiptLine.LineTypeOneofCase.Vote && !string.IsNullOrWhiteSpace(line.Vote.GlAllocation))
                    response.GlAllocation = line.Vote.GlAllocation;
                else
                    throw Fail(StatusCode.InvalidArgument, $"Line {line.SequenceNumber} has no account or GL allocation.");
                receipt.Lines.Add(response);
                total += amount;
                vat += lineVat;
            }

            var tender = tendered is null || string.IsNullOrEmpty(tendered.Amount) ? total : ParseAmount(tendered.Amount, "amount tendered");
            if (tender < total) throw Fail(StatusCode.InvalidArgument, $"Amount tendered {tender} is less than the receipt total {total}.");
            receipt.TotalAmount = ToMoney(total, currency);
            receipt.GrandTotal = ToMoney(total, currency);
            receipt.VatAmount = ToMoney(vat, currency);
            receipt.TenderAmount = ToMoney(tender, currency);
            receipt.ChangeAmount = ToMoney(tender - total, currency);
            receipt.BaseAmount = ToMoney(Math.Round(total / exchangeRate, 2), _seed.BaseCurrency);

            foreach (var (account, entry) in postings) account.Entries.Add(entry);
            _receiptNumber++;
            _receipts.Add(receipt);
            return receipt.Clone();
        }
    }

    public ReceiptResponse FindByRrn(string rrn)
    {
        lock (_gate)
            return _receipts.FirstOrDefault(r => !string.IsNullOrEmpty(rrn) && r.ExternalReference == rrn)?.Clone()
                ?? throw Fail(StatusCode.NotFound, $"No receipt with RRN {rrn}.");
    }

    /// <summary>Reference RCT{machine:D3}{yyyyMMdd}{number:D8}.</summary>
    public ReceiptResponse FindByReference(string reference)
    {
        lock (_gate)
            return _receipts.FirstOrDefault(r =>
                    $"RCT{r.MachineNumber:D3}{r.ReceiptDate.Year:D4}{r.ReceiptDate.Month:D2}{r.ReceiptDate.Day:D2}{r.ReceiptNumber:D8}" == reference)?.Clone()
                ?? throw Fail(StatusCode.NotFound, $"No receipt with reference {reference}.");
    }

    // ---- Debtors ----

    public IReadOnlyList<StatementResponse> Statements(GenerateStatementsRequest request)
    {
        var date = ToDate(request.StatementDate) ?? Now.Date;
        var periodStart = new DateTime(date.Year, date.Month, 1);
        var minimum = request.MinimumBalance is null ? (decimal?)null : ParseAmount(request.MinimumBalance.Value, "minimum balance", allowZero: true);
        var result = new List<StatementResponse>();
        lock (_gate)
        {
            foreach (var account in InRange(request.StartAccount, request.EndAccount))
            {
                var before = account.Entries.Where(e => e.Date < periodStart).Sum(e => e.Amount);
                var period = account.Entries.Where(e => e.Date >= periodStart && e.Date < date.AddDays(1)).OrderBy(e => e.Date).ToList();
                var closing = before + period.Sum(e => e.Amount);
                if (!account.PrintAccount && !request.IgnorePrintFlag) continue;
                if (closing == 0 && request.ExcludeZeroBalance) continue;
                if (minimum is not null && closing < minimum) continue;
                if (request.RequireTransactionActivity && period.Count == 0) continue;

                var charges = period.Where(e => e.Amount > 0).Sum(e => e.Amount);
                var cur = account.Currency;
                var statement = new StatementResponse
                {
                    Header = new StatementHeader
                    {
                        StatementDate = ToTimestamp(date),
                        DueDate = request.DueDate ?? ToTimestamp(date.AddDays(30)),
                        PreviousStatementDate = ToTimestamp(periodStart.AddDays(-1)),
                        StatementNumber = ++_statementNumber,
                        Language = request.Language ?? "",
                        CurrencyCode = cur,
                        Period = date.Year * 100 + date.Month,
                    },
                    Consumer = new ConsumerInformation { AccountNumber = account.Number, AccountName = account.Name, PrintAccount = account.PrintAccount },
                    Balances = new BalanceSummary
                    {
                        PreviousBalance = ToMoney(before, cur),
                        CurrentCharges = ToMoney(charges, cur),
                        PaymentsReceived = ToMoney(-period.Where(e => e.Amount < 0).Sum(e => e.Amount), cur),
                        CurrentBalance = ToMoney(closing, cur),
                        AmountDue = ToMoney(Math.Max(closing, 0), cur),
                        CreditBalance = ToMoney(Math.Max(-closing, 0), cur),
                    },
                    AgeAnalysis = new AgeAnalysis
                    {
                        CurrentAmount = ToMoney(Math.Min(Math.Max(closing, 0), charges), cur),
                        Days30 = ToMoney(Math.Max(closing - charges, 0), cur),
                        Total = ToMoney(closing, cur),
                    },
                };
                var running = before;
                foreach (var e in period)
                {
                    running += e.Amount;
                    statement.Transactions.Add(new TransactionLine
                    {
                        TransactionDate = ToTimestamp(e.Date), Description = e.Description, Reference = e.Reference,
                        Debit = ToMoney(Math.Max(e.Amount, 0), cur), Credit = ToMoney(Math.Max(-e.Amount, 0), cur),
                        Balance = ToMoney(running, cur),
                    });
                }
                result.Add(statement);
            }
        }
        return result;
    }

    public IReadOnlyList<DebtorBalance> Balances(StreamDebtorBalancesRequest request)
    {
        lock (_gate)
            return InRange(request.StartAccount, request.EndAccount)
                .Select(a => (Account: a, Balance: a.Balance))
                .Where(x => (x.Balance != 0 || request.IncludeZeroBalance) && (x.Balance >= 0 || request.IncludeCredit))
                .Select(x => new DebtorBalance { AccountNumber = x.Account.Number, CustomerName = x.Account.Name, Balance = ToMoney(x.Balance, x.Account.Currency) })
                .ToList();
    }

    public GetCurrencyRatesResponse Rates()
    {
        var today = ToTimestamp(Now.Date);
        var response = new GetCurrencyRatesResponse();
        response.Rates.Add(new CurrencyRate { Code = _seed.BaseCurrency, Description = _seed.BaseCurrency, Base = "Y", Rate = "1", Date = today });
        foreach (var r in _seed.Rates)
            response.Rates.Add(new CurrencyRate { Code = r.Code, Description = r.Description, Base = "N", Rate = r.Rate.ToString(CultureInfo.InvariantCulture), Date = today });
        return response;
    }

    /// <summary>Billing periods, latest first; count 0 gives all.</summary>
    public IReadOnlyList<BillingPeriod> BillingPeriods(int count)
    {
        var periods = _seed.BillingPeriods.OrderByDescending(p => p.Period).Select(p =>
        {
            var start = new DateTime(p.Period / 100, p.Period % 100, 1);
            var end = start.AddMonths(1).AddDays(-1);
            return new BillingPeriod
            {
                Period = p.Period, CycleCode = p.CycleCode, Description = start.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                StartDate = ToTimestamp(start), EndDate = ToTimestamp(end), BillDate = ToTimestamp(end), DueDate = ToTimestamp(end.AddDays(30)),
                MessageEnglish = $"Please pay by {end.AddDays(30):yyyy-MM-dd}.",
            };
        });
        return (count > 0 ? periods.Take(count) : periods).ToList();
    }

    // ---- Human resources ----

    public IEnumerable<EmployeeRecord> Employees(string payrollSystem, bool includeLeavers) =>
        _seed.Employees.Where(e => (string.IsNullOrEmpty(payrollSystem) || e.PayrollSystem == payrollSystem)
                                   && (includeLeavers || !IsLeaver(e, Now))).Select(ToRecord);

    public EmployeeRecord Employee(int empCode, bool includeLeavers) =>
        _seed.Employees.Where(e => e.EmpCode == empCode && (includeLeavers || !IsLeaver(e, Now))).Select(ToRecord).FirstOrDefault()
        ?? throw Fail(StatusCode.NotFound, $"Employee {empCode} not found.");

    /// <summary>Payslip for the month of targetDate ("yyyy-MM-dd") from the employee's standing pay items.</summary>
    public PayslipRecord Payslip(int empCode, string targetDate)
    {
        if (!DateTime.TryParseExact(targetDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw Fail(StatusCode.InvalidArgument, $"Target date '{targetDate}' is not yyyy-MM-dd.");
        var e = _seed.Employees.FirstOrDefault(x => x.EmpCode == empCode) ?? throw Fail(StatusCode.NotFound, $"Employee {empCode} not found.");
        var month = new DateTime(date.Year, date.Month, 1);
        if (month < new DateTime(e.StartDate.Year, e.StartDate.Month, 1) || e.LeaveDate < month)
            throw Fail(StatusCode.NotFound, $"Employee {empCode} was not paid in {month:yyyy-MM}.");

        var slip = new PayslipRecord
        {
            EmpCode = e.EmpCode, FullName = e.FullName, Department = e.Department, PayFrequency = "M", TargetDate = month.ToString("yyyy-MM-dd"),
            IsCurrentPeriod = month == new DateTime(Now.Year, Now.Month, 1),
            Totals = new PayslipTotalsRecord
            {
                Gross = e.Items.Where(i => i.Recon == 1).Sum(i => i.Amount),
                TotalDeductions = e.Items.Where(i => i.Recon == 2).Sum(i => i.Amount),
                EmployerContributions = e.Items.Where(i => i.Recon == 3).Sum(i => i.Amount),
            },
        };
        slip.Totals.NetPay = slip.Totals.Gross - slip.Totals.TotalDeductions;
        var seq = 0;
        foreach (var i in e.Items)
            slip.Lines.Add(new PayslipLineRecord
            {
                ItemCode = i.ItemCode, Description = i.Description, Recon = i.Recon, PayslipSeq = ++seq,
                AmountThisPeriod = i.Amount, YtdAmount = i.Amount * month.Month, RunDate = month.ToString("yyyy-MM-dd"),
            });
        return slip;
    }

    private static bool IsLeaver(EmployeeSeed e, DateTime now) => e.LeaveDate is { } d && d <= now;

    private static EmployeeRecord ToRecord(EmployeeSeed e) => new()
    {
        EmpCode = e.EmpCode, FullName = e.FullName, DisplayName = e.FullName, Email = e.Email, PayrollSystem = e.PayrollSystem,
        DepartmentName = e.Department, StartDate = ToTimestamp(e.StartDate), IsActive = e.LeaveDate is null,
        LeaveDate = e.LeaveDate is { } d ? ToTimestamp(d) : null, Status = e.LeaveDate is null ? "Active" : "Terminated",
    };

    // ---- helpers ----

    private IEnumerable<Account> InRange(NullableDecimal? start, NullableDecimal? end)
    {
        var from = start?.KindCase == NullableDecimal.KindOneofCase.Value ? ParseAmount(start.Value, "start account", allowZero: true) : decimal.MinValue;
        var to = end?.KindCase == NullableDecimal.KindOneofCase.Value ? ParseAmount(end.Value, "end account", allowZero: true) : decimal.MaxValue;
        if (from > to) throw Fail(StatusCode.InvalidArgument, "Start account is after end account.");
        return _accounts.Values.Where(a => a.Key >= from && a.Key <= to).ToList();
    }

    private Account Find(string number) =>
        decimal.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var key) && _accounts.TryGetValue(key, out var a)
            ? a : throw Fail(StatusCode.NotFound, $"Account {number} not found.");

    private static decimal AccountKey(string number) => decimal.Parse(number, NumberStyles.None, CultureInfo.InvariantCulture);

    private decimal RateOf(string currency) =>
        string.Equals(currency, _seed.BaseCurrency, StringComparison.OrdinalIgnoreCase) ? 1m
        : _seed.Rates.FirstOrDefault(r => string.Equals(r.Code, currency, StringComparison.OrdinalIgnoreCase))?.Rate
          ?? throw Fail(StatusCode.InvalidArgument, $"Unknown currency {currency}.");

    private static decimal ParseAmount(string? text, string what, bool allowZero = false) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
        && (v > 0 || allowZero && v >= 0)
            ? v : throw Fail(StatusCode.InvalidArgument, $"Invalid amount '{text}' for {what}.");

    private static Money ToMoney(decimal amount, string currency) =>
        new() { Amount = amount.ToString("0.00", CultureInfo.InvariantCulture), Currency = currency };

    private static Timestamp ToTimestamp(DateTime d) =>
        new() { Year = d.Year, Month = d.Month, Day = d.Day, Hour = d.Hour, Minute = d.Minute, Second = d.Second };

    private static DateTime? ToDate(Timestamp? t) => t is { Year: > 0, Month: > 0, Day: > 0 } ? new DateTime(t.Year, t.Month, t.Day) : null;

    private static RpcException Fail(StatusCode code, string detail) => new(new Status(code, detail));
}
