using System.Text.Json;
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Features.Counter;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static CalvoRia.Modules.EInvoicing.Platform.PlatformErrors;

namespace CalvoRia.Modules.EInvoicing.Features.Reconciliation;

/// <summary>
/// The Counter-sales half of reconciliation: the counter sales this install pushed versus the platform's own daily totals,
/// broken down by payment provider and currency.
///
/// Three figures are set side by side per provider and currency: what the counter documents received, what the ERP
/// actually holds for the posted lines, and what the platform reports for the day. A line that is marked posted but is
/// absent from the ERP is reported in the notes. This handler never posts anything — posting a financial event to
/// rebalance a total would manufacture a second problem, silently.
/// </summary>
public sealed class CounterReconciliationHandler
{
    /// <summary>
    /// State key that every run overwrites with its report, whichever day it covered.
    /// </summary>
    public const string LastRunName = "last-run:reconciliation";

    private readonly CalvoRia.Modules.EInvoicing.Services.CounterLedgerResolver _ledgers;
    private readonly IEInvoicingPlatformClient _platform;
    private readonly EInvoicingDbContext _db;
    private readonly SyncStateStore _state;
    private readonly IOptionsMonitor<EInvoicingOptions> _options;
    private readonly ILogger<CounterReconciliationHandler> _logger;

    public CounterReconciliationHandler(CounterLedgerResolver ledgers, IEInvoicingPlatformClient platform, EInvoicingDbContext db,
        SyncStateStore state, IOptionsMonitor<EInvoicingOptions> options, ILogger<CounterReconciliationHandler> logger)
    {
        _ledgers = ledgers;
        _platform = platform;
        _db = db;
        _state = state;
        _options = options;
        _logger = logger;
    }

    /// <summary>Reconciles one day: counter sales this install pushed vs the platform's own daily totals.</summary>
    public async Task<ErrorOr<ReconciliationReport>> RunAsync(DateOnly day, CancellationToken cancellationToken = default)
    {
        // An unlinked install stops here, before any database or ERP work.
        if (!_options.CurrentValue.IsLinked)
            return NotLinkedError();

        var ledger = _ledgers.Resolve();
        if (ledger is null)
            return Error.Failure("EInvoicing.NoErpSupport", $"The active ERP provider ('{_ledgers.ActiveProvider}') has no counter ledger.");

        // The local calendar day, from local midnight, expressed in UTC.
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue))).ToUniversalTime();
        // The end is exclusive, so a document stamped exactly at the next start belongs to the
        // following day.
        var end = start.AddDays(1);

        // SQLite cannot translate DateTimeOffset comparisons, so this pulls the rows and filters in memory.
        var docs = await _db.CounterTransactions.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Every counter transaction is loaded before this filter, so the cost grows with the whole
        // table, not the day.
        docs = [.. docs.Where(t => t.FiscalisedAt >= start && t.FiscalisedAt < end)];

        var received = new Dictionary<(string Provider, string Currency), decimal>();
        var inErp = new Dictionary<(string Provider, string Currency), decimal>();
        var unposted = new List<string>();
        var notes = new List<string>();

        // Recorded per product when it was pushed.
        var productFunds = await _db.PushedRecords.AsNoTracking().Where(r => r.Kind == "product").ToDictionaryAsync(r => r.Key, r => r.Detail, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);

        foreach (var transaction in docs)
        {
            var document = JsonSerializer.Deserialize<CounterTransactionDocument>(transaction.PayloadJson, Json)!;
            // Credit notes count negative, so a 100 sale and a 30 credit note in one provider and
            // currency net to 70.
            var sign = string.Equals(document.Type, "CreditNote", StringComparison.OrdinalIgnoreCase) ? -1m : 1m;

            // Payments are added to the received figure before the status check, so unposted
            // documents still count as received but never as held by the ERP.
            foreach (var payment in document.Payments)
                Add(received, Key(payment.Provider, document.Currency), sign * payment.Amount);

            if (transaction.Status != CounterTransactionStatus.Posted)
            {
                unposted.Add($"{transaction.DocumentNo} ({transaction.Status})");
                continue;
            }

            // Lines as they were posted, recomputed through the counter posting planner.
            var lines = CounterPostingPlanner.Plan(document, productFunds, _options.CurrentValue.SundryDebtors);
            if (lines.IsError)
            {
                notes.Add($"{transaction.DocumentNo} posted but can no longer be planned: {lines.FirstError.Description}");
                continue;
            }

            // Only non-debit postings are looked up and summed into the ERP figure.
            foreach (var posting in lines.Value.Where(p => p.Kind != "Debit"))
            {
                var found = await ledger.FindAsync(posting.Reference, cancellationToken).ConfigureAwait(false);
                if (found.IsError)
                {
                    // Any failure other than NotFound aborts the whole run, and no report is
                    // stored.
                    if (found.FirstError.Type is not ErrorType.NotFound)
                        return found.Errors;
                    // Held by the install but absent from the ERP. Surface it; never repair it.
                    notes.Add($"{posting.Reference} is marked posted but the ERP holds no such transaction");
                    continue;
                }

                // The sign comes from the planned posting kind, but the amount comes from what the
                // ERP holds.
                var postingSign = posting.Kind == "Refund" ? -1m : 1m;
                // A posting without a provider is grouped under an empty provider.
                Add(inErp, Key(posting.Provider ?? string.Empty, posting.Currency), postingSign * found.Value.Amount);
            }
        }

        Dictionary<(string Provider, string Currency), decimal>? platformTotals = null;
        var totals = await _platform.GetCounterTotalsAsync(day, cancellationToken).ConfigureAwait(false);
        if (totals.IsError)
        {
            // Not fatal when the platform does not offer totals, but then documents the feed never delivered would not show.
            if (totals.FirstError.Code != "EInvoicing.NotSupported")
                return totals.Errors;
            notes.Add("the platform gives no daily totals yet, so documents the feed never delivered cannot be detected");
        }
        else
        {
            // Platform totals that normalise to the same key are summed into one entry.
            platformTotals = totals.Value.Totals.GroupBy(t => Key(t.Provider, t.Currency)).ToDictionary(g => g.Key, g => g.Sum(t => t.NetAmount));
        }

        // Keys from all three sources are merged, so a pair seen by only one of them still gets a
        // line with zeros elsewhere.
        var keys = received.Keys.Concat(inErp.Keys).Concat(platformTotals?.Keys ?? Enumerable.Empty<(string Provider, string Currency)>());
        var reportLines = keys.Distinct()
            .OrderBy(k => k.Provider, StringComparer.Ordinal).ThenBy(k => k.Currency, StringComparer.Ordinal)
            .Select(k => new ReconciliationLine(
                k.Provider,
                k.Currency,
                platformTotals is null ? null : platformTotals.GetValueOrDefault(k),
                received.GetValueOrDefault(k),
                inErp.GetValueOrDefault(k)))
            .ToList();

        var report = new ReconciliationReport(day, reportLines, unposted, notes);
        // A rerun for the same day replaces that day's stored report.
        await _state.SetAsync($"reconciliation:{day:yyyy-MM-dd}", report.ToString(), cancellationToken).ConfigureAwait(false);
        await _state.SetAsync(LastRunName, report.ToString(), cancellationToken).ConfigureAwait(false);

        if (report.IsBalanced)
            _logger.LogInformation("E-invoicing reconciliation {Report}", report);
        else
            _logger.LogWarning("E-invoicing reconciliation {Report}", report);

        return report;
    }

    /// <summary>
    /// Trim and upper-case merge " cash" and "CASH" into one key.
    /// </summary>
    private static (string Provider, string Currency) Key(string provider, string currency)
        => (provider.Trim().ToUpperInvariant(), currency.Trim().ToUpperInvariant());

    /// <summary>
    /// A missing key starts from zero.
    /// </summary>
    private static void Add(Dictionary<(string Provider, string Currency), decimal> totals, (string Provider, string Currency) key, decimal amount)
        => totals[key] = totals.GetValueOrDefault(key) + amount;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
