// Stand-in for the Soltevik platform REST API: the platform's data, in memory. Every answer is computed from what was
// sent: payments and settlements added through /admin, reports from the engine, the tenant and release policy from
// configuration ("Platform" section).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoltevikPlatform;

public sealed record NewPayment(string BillNo, string? AccountNumber, decimal Amount, string Currency, string? PaymentMethod = "CARD", string? Rrn = null, string? Description = null);
public sealed record Payment(Guid Id, string UniqueNo, string BillNo, string Rrn, decimal Amount, string Currency, DateTimeOffset PaymentDate,
    string? AccountNumber, string? PaymentMethod, string Status, string? Description);
public sealed record FiscalUpdate(string BillNo, string QrCodeUrl, string VerificationCode, Guid? PaymentId);
public sealed record ErpPosting(string PaymentId, string ErpReference, decimal? BookedAmount, string? BookedCurrency, decimal? ExchangeRate, DateTimeOffset? PostedAt);
public sealed record ErpFailure(string PaymentId, int Stage, int Category, string? Message);
public sealed record Bill(string AccountNumber, decimal? Amount, DateTimeOffset? DueDate, string? Description, Dictionary<string, JsonElement>? BillData);
public sealed record BulkBills(string? IdempotencyKey, List<Bill> Bills);
public sealed record BillResult(string BillNo, bool Successful, string Message, string? Status = null, bool IsNewRecord = false, string? ErrorCode = null);
public sealed record Account(string AccountNumber, string Name, decimal Balance, string Currency, string? CustomerReference);
public sealed record BulkAccounts(long SyncGeneration, List<Account> Accounts);
public sealed record FinalizeAccounts(long SyncGeneration);
public sealed record RateRow(string CurrencyCode, decimal Rate, string BaseCurrency, DateTime EffectiveDate);
public sealed record BulkRates(List<RateRow> Rates);
public sealed record NewReversal(Guid PaymentId, string Category, string Reason);
public sealed record Reversal(Guid Id, Guid PaymentId, string Rrn, string BillNo, string UniqueNo, DateTimeOffset ReversedAt, string Category, string Reason);
public sealed record SettlementLine(string Rrn, string Outcome);
public sealed record NewSettlement(string PaymentProcessorName, string PaymentProcessorCode, string Currency, decimal GrossAmount, decimal FeeAmount,
    decimal? NetAmount = null, string? CreditedAccountNumber = null, bool CreditedAccountRecognised = true, string? TransferReference = null, List<string>? Rrns = null);
public sealed record Settlement(Guid Id, Guid PaymentProcessorId, string PaymentProcessorName, string PaymentProcessorCode, DateOnly SettlementDate,
    string TimeZone, DateOnly ReconDate, string? CreditedAccountNumber, bool CreditedAccountRecognised, string TransferReference, string Currency,
    decimal GrossAmount, decimal FeeAmount, decimal NetAmount, bool IsBalanced, DateTime SubmittedAt, List<SettlementLine> Lines);

/// <summary>What the platform holds for one payment besides the payment itself.</summary>
public sealed class PaymentState(Payment payment)
{
    public Payment Payment { get; } = payment;
    public FiscalUpdate? Fiscal { get; set; }
    public string? FiscalKey { get; set; }
    public ErpPosting? Posting { get; set; }
    public List<ErpFailure> Failures { get; } = [];
}

public sealed class Platform(IConfiguration configuration)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _tokens = [];
    private readonly List<PaymentState> _payments = [];
    private readonly List<Reversal> _reversals = [];
    private readonly List<Settlement> _settlements = [];
    private readonly Dictionary<string, List<BillResult>> _bulkBills = [];
    private readonly Dictionary<long, Dictionary<string, Account>> _stagedAccounts = [];
    private readonly Dictionary<string, JsonElement> _statusReports = [];

    public List<(string Kind, JsonElement Body)> Records { get; } = [];
    public List<Bill> Bills { get; } = [];
    public Dictionary<string, Account> Accounts { get; private set; } = [];
    public long ActiveGeneration { get; private set; }
    public Dictionary<(string Currency, string Base, DateOnly Date), decimal> Rates { get; } = [];

    private IConfigurationSection Section => configuration.GetSection("Platform");

    public string? IssueToken(string? grantType, string? clientId, string? clientSecret)
    {
        if (grantType != "client_credentials" || clientId != Section["ClientId"] || clientSecret != Section["ClientSecret"] || string.IsNullOrEmpty(clientId))
            return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_gate) _tokens[token] = DateTimeOffset.UtcNow.AddHours(1);
        return token;
    }

    public bool IsValidToken(string? token)
    {
        lock (_gate) return token is not null && _tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
    }

    public Payment AddPayment(NewPayment request)
    {
        lock (_gate)
        {
            // Keys and RRNs come from the id's random part, so they stay unique across platform instances too.
            var id = Guid.CreateVersion7();
            var key = id.ToString("N")[^12..].ToUpperInvariant();
            var payment = new Payment(id, $"SOL-{key}", request.BillNo, request.Rrn ?? $"RRN{key}", request.Amount, request.Currency,
                DateTimeOffset.UtcNow, request.AccountNumber, request.PaymentMethod, "Paid", request.Description);
            _payments.Add(new PaymentState(payment));
            return payment;
        }
    }

    public PaymentState? FindPayment(Guid id) { lock (_gate) return _payments.FirstOrDefault(p => p.Payment.Id == id); }

    public List<Payment> PaymentsAfter(Guid? after)
    {
        lock (_gate) return _payments.Select(p => p.Payment).Where(p => after is null || p.Id.CompareTo(after.Value) > 0).OrderBy(p => p.Id).ToList();
    }

    public (Reversal? Value, (int, string)? Problem) AddReversal(NewReversal request)
    {
        lock (_gate)
        {
            if (FindPayment(request.PaymentId)?.Payment is not { } p)
                return (null, (404, $"No payment {request.PaymentId}."));
            var reversal = new Reversal(Guid.CreateVersion7(), p.Id, p.Rrn, p.BillNo, p.UniqueNo, DateTimeOffset.UtcNow, request.Category, request.Reason);
            _reversals.Add(reversal);
            return (reversal, null);
        }
    }

    public List<Reversal> ReversalsAfter(Guid? after)
    {
        lock (_gate) return _reversals.Where(r => after is null || r.Id.CompareTo(after.Value) > 0).OrderBy(r => r.Id).ToList();
    }

    /// <summary>Same details again are accepted (a retry); other details for a fiscalised payment are a conflict.</summary>
    public (int, string)? Fiscalise(string? key, FiscalUpdate update)
    {
        if (string.IsNullOrWhiteSpace(key))
            return (400, "Idempotency-Key header is required.");
        lock (_gate)
        {
            var state = update.PaymentId is { } id ? FindPayment(id) : _payments.FirstOrDefault(p => p.Payment.BillNo == update.BillNo);
            if (state is null)
                return (422, $"No payment for bill {update.BillNo}.");
            if (state.Fiscal is { } held && (held.VerificationCode != update.VerificationCode || held.BillNo != update.BillNo))
                return (409, $"Payment {state.Payment.Id} already holds fiscal receipt {held.VerificationCode} for bill {held.BillNo}.");
            state.Fiscal = update;
            state.FiscalKey = key;
            return null;
        }
    }

    public (int, string)? RecordPosting(ErpPosting posting)
    {
        lock (_gate)
        {
            if (!Guid.TryParse(posting.PaymentId, out var id) || FindPayment(id) is not { } state)
                return (422, $"No payment {posting.PaymentId}.");
            if (posting.BookedAmount is not null && string.IsNullOrWhiteSpace(posting.BookedCurrency))
                return (422, "A booked amount needs its currency.");
            state.Posting = posting;
            return null;
        }
    }

    public (int, string)? RecordFailure(ErpFailure failure)
    {
        lock (_gate)
        {
            if (!Guid.TryParse(failure.PaymentId, out var id) || FindPayment(id) is not { } state)
                return (422, $"No payment {failure.PaymentId}.");
            state.Failures.Add(failure);
            return null;
        }
    }

    public (int, string)? SubmitBill(Bill bill) => Bill(bill) is { Successful: false } refused ? (422, refused.Message) : null;

    public object SubmitBills(BulkBills request)
    {
        lock (_gate)
        {
            if (request.IdempotencyKey is null || !_bulkBills.TryGetValue(request.IdempotencyKey, out var results))
            {
                results = request.Bills.Select(b => Bill(b)).ToList();
                if (request.IdempotencyKey is not null)
                    _bulkBills[request.IdempotencyKey] = results;
            }

            return new { total = results.Count, succeeded = results.Count(r => r.Successful), failed = results.Count(r => !r.Successful), results };
        }
    }

    private BillResult Bill(Bill bill)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(bill.AccountNumber))
                return new BillResult("", false, "A bill needs an account number.", "Rejected", ErrorCode: "MissingAccount");
            if (bill.Amount is not > 0)
                return new BillResult("", false, "A bill needs a positive amount.", "Rejected", ErrorCode: "NonPositive");
            Bills.Add(bill);
            // The engine numbers its bills (BillData.BillNo); a bill without one gets the platform's own number.
            var billNo = bill.BillData?.GetValueOrDefault("BillNo") is { ValueKind: JsonValueKind.String } given ? given.GetString()! : $"{Section["Tenant:ShortCode"]}-{Bills.Count:D6}";
            return new BillResult(billNo, true, "Created", "Issued", true);
        }
    }

    /// <summary>Stages one page of a directory generation; a generation at or below the active one is stale.</summary>
    public (object? Value, (int, string)? Problem) StageAccounts(BulkAccounts request)
    {
        lock (_gate)
        {
            if (request.SyncGeneration <= ActiveGeneration)
                return (null, (409, $"Generation {request.SyncGeneration} is stale; {ActiveGeneration} is active."));
            if (!_stagedAccounts.TryGetValue(request.SyncGeneration, out var staged))
                _stagedAccounts[request.SyncGeneration] = staged = [];
            int inserted = 0, updated = 0;
            var errors = new List<object>();
            foreach (var account in request.Accounts)
            {
                if (string.IsNullOrWhiteSpace(account.AccountNumber) || string.IsNullOrWhiteSpace(account.Currency))
                {
                    errors.Add(new { accountNumber = account.AccountNumber, message = "Account number and currency are required." });
                    continue;
                }

                if (Accounts.ContainsKey(account.AccountNumber)) updated++; else inserted++;
                staged[account.AccountNumber] = account;
            }

            return (new { inserted, updated, failed = errors.Count, errors }, null);
        }
    }

    public (int, string)? FinalizeAccounts(long generation)
    {
        lock (_gate)
        {
            if (generation == ActiveGeneration)
                return null;
            if (generation < ActiveGeneration)
                return (409, $"Generation {generation} is stale; {ActiveGeneration} is active.");
            if (!_stagedAccounts.Remove(generation, out var staged))
                return (422, $"Generation {generation} has no submitted pages.");
            Accounts = staged;
            ActiveGeneration = generation;
            return null;
        }
    }

    /// <summary>First write wins per currency, base and day; the answer counts the valid rows sent.</summary>
    public int StageRates(List<RateRow> rates)
    {
        lock (_gate)
        {
            var valid = rates.Where(r => r.Rate > 0 && !string.IsNullOrWhiteSpace(r.CurrencyCode) && !string.IsNullOrWhiteSpace(r.BaseCurrency)).ToList();
            foreach (var rate in valid)
                Rates.TryAdd((rate.CurrencyCode, rate.BaseCurrency, DateOnly.FromDateTime(rate.EffectiveDate)), rate.Rate);
            return valid.Count;
        }
    }

    public Settlement AddSettlement(NewSettlement request)
    {
        lock (_gate)
        {
            var net = request.NetAmount ?? request.GrossAmount - request.FeeAmount;
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var lines = (request.Rrns ?? []).Select(rrn => new SettlementLine(rrn, _payments.Any(p => p.Payment.Rrn == rrn) ? "Matched" : "Unmatched")).ToList();
            var settlement = new Settlement(Guid.CreateVersion7(), new Guid(MD5.HashData(Encoding.UTF8.GetBytes(request.PaymentProcessorCode))),
                request.PaymentProcessorName, request.PaymentProcessorCode, today, "Africa/Harare", today.AddDays(-1), request.CreditedAccountNumber,
                request.CreditedAccountRecognised, request.TransferReference ?? $"TRF{_settlements.Count + 1:D8}", request.Currency,
                request.GrossAmount, request.FeeAmount, net, net == request.GrossAmount - request.FeeAmount, DateTime.UtcNow, lines);
            _settlements.Add(settlement);
            return settlement;
        }
    }

    public List<Settlement> SettlementsAfter(Guid? after)
    {
        lock (_gate) return _settlements.Where(s => after is null || s.Id.CompareTo(after.Value) > 0).OrderBy(s => s.Id).Take(50).ToList();
    }

    public IResult Record(string kind, JsonElement body)
    {
        lock (_gate) Records.Add((kind, body.Clone()));
        return Results.Ok(new { ok = true });
    }

    public JsonElement? StatusOf(string instanceId) { lock (_gate) return _statusReports.TryGetValue(instanceId, out var r) ? r : null; }

    public IResult ReportStatus(string instanceId, JsonElement report)
    {
        lock (_gate) _statusReports[instanceId] = report.Clone();
        return Results.Ok(new { ok = true });
    }

    /// <summary>What the instance last said it supports goes live, except what the platform withholds.</summary>
    public Dictionary<string, bool> CapabilitiesOf(string instanceId)
    {
        var withheld = Section.GetSection("WithheldCapabilities").Get<string[]>() ?? [];
        if (StatusOf(instanceId) is not { } report || !report.TryGetProperty("supportedCapabilities", out var supported))
            return [];
        return supported.EnumerateArray().Select(c => c.GetString()!).Distinct().ToDictionary(c => c, c => !withheld.Contains(c));
    }

    public object ManifestFor(string? currentVersion, string? channel)
    {
        channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel;
        var policy = Section.GetSection($"Releases:{channel}");
        if (!Version.TryParse(policy["ApprovedVersion"], out var approved))
            return new { channel, status = "NoPolicy" };
        Version.TryParse(currentVersion, out var current);
        var minimum = Version.TryParse(policy["MinimumVersion"], out var m) ? m : null;
        var required = current is null || (minimum is not null && current < minimum);
        var available = current is null || current < approved;
        var rollback = current is not null && current > approved;
        return new
        {
            channel, approvedVersion = approved.ToString(), minimumVersion = minimum?.ToString(), rollbackVersion = rollback ? approved.ToString() : null,
            installerUrl = policy["InstallerUrl"], sha256 = policy["Sha256"], updateAvailable = available, updateRequired = required, rollbackRequired = rollback,
            status = rollback ? "RollbackRequired" : required ? "UpdateRequired" : available ? "UpdateAvailable" : "UpToDate"
        };
    }

    public object TenantConfig()
    {
        var t = Section.GetSection("Tenant");
        return new
        {
            tenant = new { name = t["Name"], type = t["Type"], status = t["Status"] },
            entity = new
            {
                id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(t["ShortCode"] ?? ""))), name = t["EntityName"], number = t["EntityNumber"],
                shortCode = t["ShortCode"], address = t["Address"], email = t["Email"], phoneNumber = t["PhoneNumber"]
            },
            features = new { eCommerce = t.GetValue<bool>("ECommerce"), payroll = t.GetValue<bool>("Payroll"), paymentsInstruction = t.GetValue<bool>("PaymentsInstruction") },
            capabilities = t.GetSection("Capabilities").GetChildren().Select(c => new { paymentType = c.GetValue<int>("PaymentType"), currency = c["Currency"] })
        };
    }
}
