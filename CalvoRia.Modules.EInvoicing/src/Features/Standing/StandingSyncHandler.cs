/*
 * Keeps account standings on the e-invoicing platform in step with the ERP's counter ledger, a
 * bounded number of accounts per run. RunAsync checks the link and ledger, loads the pushed
 * buyers, and on the first run seeds a stored change-log cursor through FastForwardAsync. It then
 * refreshes the due accounts (buyers never pushed, then stale ones) and pages the change log until
 * the budget is met. RefreshAsync hashes each computed standing against its PushedRecord and
 * upserts only the changed ones in chunks. It adds the new records to the dictionary it shares
 * with RunAsync, so later passes in the same run see them.
 */
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Features.MasterData;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;

namespace CalvoRia.Modules.EInvoicing.Features.Standing;

/// <summary>
/// Incremental: an ERP change log carries the account numbers that moved, so a
/// pass refreshes only those, and a daily sweep of the oldest-pushed accounts
/// catches expiry.
/// </summary>
public sealed class StandingSyncHandler
{
    /// <summary>
    /// The oldest-pushed sweep. Daily, because a standing is time-dependent
    /// and otherwise only moves when someone pays or bills.
    /// </summary>
    public static readonly TimeSpan SweepInterval = TimeSpan.FromHours(24);

    private readonly CounterLedgerResolver ledgers;
    private readonly IEInvoicingPlatformClient platform;
    private readonly EInvoicingDbContext db;
    private readonly SyncStateStore state;
    /// <summary>
    /// Read through CurrentValue at each use, so a changed budget or batch size applies from the
    /// next read, even inside a run.
    /// </summary>
    private readonly IOptionsMonitor<EInvoicingOptions> options;
    private readonly TimeProvider clock;
    private readonly ILogger<StandingSyncHandler> logger;

    public StandingSyncHandler(
        CounterLedgerResolver ledgers,
        IEInvoicingPlatformClient platform,
        EInvoicingDbContext db,
        SyncStateStore state,
        IOptionsMonitor<EInvoicingOptions> options,
        TimeProvider clock,
        ILogger<StandingSyncHandler> logger)
    {
        this.ledgers = ledgers;
        this.platform = platform;
        this.db = db;
        this.state = state;
        this.options = options;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// Totals are summed across the sweep and each change-log page; a result carrying NotAvailable
    /// is returned as RefreshAsync built it, with only the counts of that call.
    /// </summary>
    public async Task<ErrorOr<StandingRunResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        if (!options.CurrentValue.IsLinked)
        {
            return PlatformErrors.NotLinkedError();
        }

        IErpCounterLedger ledger = ledgers.Resolve();
        if (ledger is null)
        {
            return Error.Failure(
                "EInvoicing.NoErpSupport",
                $"The active ERP provider ('{ledgers.ActiveProvider}') has no counter ledger.");
        }

        // Maps each active buyer's account to its currency, held in Detail, ignoring case; an
        // account missing from this map is skipped and never pushed.
        Dictionary<string, string> buyers = await db.PushedRecords
            .AsNoTracking()
            .Where(r => r.Kind == "buyer" && r.IsActive)
            .ToDictionaryAsync(r => r.Key, r => r.Detail!, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);

        if (buyers.Count == 0)
        {
            return Error.Failure(
                "EInvoicing.NoBuyers",
                "No buyers have been pushed yet; the master-data run must go first.");
        }

        // The budget is at least one, so a configured 0 or -5 still refreshes one account.
        int budget = Math.Max(1, options.CurrentValue.StandingAccountsPerRun);
        string? cursor = await state.GetAsync("standing-cursor", cancellationToken).ConfigureAwait(false);

        // First run: fast-forward past the ledger's existing tail so the first
        // run refreshes only the accounts swept below, rather than paging
        // through everything the ERP has ever changed.
        if (cursor is null)
        {
            ErrorOr<string> fast = await FastForwardAsync(ledger, cancellationToken).ConfigureAwait(false);
            if (fast.IsError)
            {
                return fast.Errors;
            }

            cursor = fast.Value;
            await state.SetAsync("standing-cursor", cursor, cancellationToken).ConfigureAwait(false);
        }

        // Tracked, unlike the buyer query, because RefreshAsync edits these entities and relies on
        // SaveChangesAsync to write them.
        Dictionary<string, PushedRecord> pushed = await db.PushedRecords
            .Where(r => r.Kind == "standing")
            .ToDictionaryAsync(r => r.Key, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);

        StandingRunResult totals = new(0, 0, 0, false, null);

        // First the buyers never pushed at all (their first run, or a purge),
        // then the oldest-pushed sweep.
        DateTimeOffset stale = clock.GetUtcNow() - SweepInterval;
        // Take runs after Concat, so never-pushed buyers come first; e.g. budget 3, buyers A, B,
        // C, D, with C pushed 30 hours ago and D 2 hours ago, gives A, B, C. Stale records whose
        // account is no longer a buyer are left out.
        List<string> due = buyers.Keys
            .Where(a => !pushed.ContainsKey(a))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Concat(
                pushed.Values
                    .Where(r => r.PushedAtUtc < stale && buyers.ContainsKey(r.Key))
                    .OrderBy(r => r.PushedAtUtc)
                    .Select(r => r.Key))
            .Take(budget)
            .ToList();

        if (due.Count > 0)
        {
            ErrorOr<StandingRunResult> swept = await RefreshAsync(ledger, due, buyers, pushed, cancellationToken)
                .ConfigureAwait(false);
            // Stops before the change log is read, so the cursor stays where it was.
            if (swept.IsError || swept.Value.NotAvailable is not null)
            {
                return swept;
            }

            totals = Add(totals, swept.Value);
        }

        // RefreshAsync has already added records for newly pushed accounts to the dictionary, so
        // this is true only while buyers still outnumber standing records.
        bool more = buyers.Count > pushed.Count;

        // Then the change log, until the budget is met or it runs dry.
        while (totals.Refreshed + totals.Unchanged + totals.Skipped < budget)
        {
            ErrorOr<ErpChangedAccountsDto> changed = await ledger.GetChangedAccountsAsync(cursor, cancellationToken)
                .ConfigureAwait(false);
            if (changed.IsError)
            {
                return changed.Errors;
            }

            if (changed.Value.Accounts.Count > 0)
            {
                ErrorOr<StandingRunResult> part = await RefreshAsync(
                        ledger, changed.Value.Accounts, buyers, pushed, cancellationToken)
                    .ConfigureAwait(false);
                if (part.IsError || part.Value.NotAvailable is not null)
                {
                    return part;
                }

                totals = Add(totals, part.Value);
            }

            // The cursor moves only after a page is fully processed; an error returned above
            // leaves it in place, so that page is read again next run.
            cursor = changed.Value.Cursor;
            await state.SetAsync("standing-cursor", cursor, cancellationToken).ConfigureAwait(false);

            if (!changed.Value.HasMore)
            {
                break;
            }

            // Marks pages still waiting when the loop then exits because the budget is met.
            more = true;
        }

        StandingRunResult result = totals with { MoreWaiting = more };
        await state.SetAsync("last-run:standing", result.ToString(), cancellationToken).ConfigureAwait(false);
        logger.LogInformation("E-invoicing {Result}", result);
        return result;
    }

    /// <summary>
    /// Recompute a set of accounts and push the ones whose standing changed.
    /// </summary>
    private async Task<ErrorOr<StandingRunResult>> RefreshAsync(
        IErpCounterLedger ledger,
        IReadOnlyList<string> accounts,
        IReadOnlyDictionary<string, string> buyers,
        Dictionary<string, PushedRecord> pushed,
        CancellationToken cancellationToken)
    {
        // Only standings whose hash differs from the stored one land here; unchanged ones never
        // reach the platform.
        List<(IntegrationAccountStanding Standing, string Hash)> batch = [];
        int unchanged = 0;
        int skipped = 0;

        foreach (string account in accounts)
        {
            // Only accounts the platform was pushed as buyers are its business.
            if (!buyers.TryGetValue(account, out string? currency) || string.IsNullOrWhiteSpace(currency))
            {
                skipped++;
                continue;
            }

            // Errors other than NotFound end the whole call, before the save below, so timestamp
            // bumps made so far in this call are not written.
            ErrorOr<ErpAccountStandingDto> computed = await ledger.GetAccountStandingAsync(account, currency, cancellationToken)
                .ConfigureAwait(false);
            if (computed.IsError)
            {
                if (computed.FirstError.Type == ErrorType.NotFound)
                {
                    // An account the ERP does not find must not hold back the rest.
                    skipped++;
                    continue;
                }

                return computed.Errors;
            }

            IntegrationAccountStanding standing = ToIntegration(computed.Value, currency);

            // The as-at time changes on every computation, so the clock is
            // taken out before comparison.
            string hash = PlatformPusher.Hash(standing with { AsAt = DateTimeOffset.MinValue });

            if (pushed.TryGetValue(account, out PushedRecord? prior) && prior.Hash == hash)
            {
                // An unchanged account is marked fresh without a platform call, so the sweep
                // leaves it alone for another 24 hours.
                prior.PushedAtUtc = clock.GetUtcNow();
                unchanged++;
                continue;
            }

            batch.Add((standing, hash));
        }

        // Writes those timestamp bumps before any push, so they survive a push failure.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        int sent = 0;
        // Clamped to 1..1000: a configured 0 gives 1, and 5000 gives 1000.
        int size = Math.Clamp(options.CurrentValue.BatchSize, 1, 1000);
        foreach (var chunk in batch.Chunk(size))
        {
            ErrorOr<UpsertResult> result = await platform
                .UpsertAccountStandingsAsync(chunk.Select(c => c.Standing).ToList(), cancellationToken)
                .ConfigureAwait(false);

            if (result.IsError)
            {
                // The result reports the chunks already sent and sets MoreWaiting; their records
                // were saved, and RunAsync stops on the NotAvailable text.
                if (result.FirstError.Code == "EInvoicing.NotSupported")
                {
                    // The platform is an earlier build; record that it lacks
                    // the endpoint.
                    await state.SetCapabilityAsync(
                            "account-standings",
                            $"not available: {result.FirstError.Description}",
                            cancellationToken)
                        .ConfigureAwait(false);
                    return new StandingRunResult(sent, unchanged, skipped, true, result.FirstError.Description);
                }

                return result.Errors;
            }

            // One timestamp for the whole chunk.
            DateTimeOffset now = clock.GetUtcNow();
            foreach (var (standing, hash) in chunk)
            {
                // Adding to the shared dictionary lets a later change-log page compare against
                // this hash instead of pushing the account again.
                if (!pushed.TryGetValue(standing.AccountNo, out PushedRecord? record))
                {
                    record = new PushedRecord { Kind = "standing", Key = standing.AccountNo };
                    db.PushedRecords.Add(record);
                    pushed[standing.AccountNo] = record;
                }

                record.Hash = hash;
                record.Detail = standing.Currency;
                record.IsActive = true;
                record.PushedAtUtc = now;
            }

            // Saved per chunk, so a failure in a later chunk keeps earlier chunks recorded as
            // pushed.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            sent += chunk.Length;
        }

        // Also reached when nothing needed pushing, which marks the endpoint available without
        // calling it.
        await state.SetCapabilityAsync("account-standings", "available", cancellationToken).ConfigureAwait(false);
        return new StandingRunResult(sent, unchanged, skipped, false, null);
    }

    /// <summary>
    /// Pages through the whole change log from an empty cursor, discarding the accounts and keeping
    /// only the final cursor; an error on any page returns it and RunAsync stores nothing.
    /// </summary>
    private static async Task<ErrorOr<string>> FastForwardAsync(IErpCounterLedger ledger, CancellationToken cancellationToken)
    {
        string cursor = string.Empty;
        while (true)
        {
            ErrorOr<ErpChangedAccountsDto> page = await ledger.GetChangedAccountsAsync(cursor, cancellationToken).ConfigureAwait(false);
            if (page.IsError)
            {
                return page.Errors;
            }

            cursor = page.Value.Cursor;
            if (!page.Value.HasMore)
            {
                return cursor;
            }
        }
    }

    /// <summary>
    /// An ERP currency is trimmed and upper-cased, so " eur " becomes "EUR"; a blank one falls back
    /// to the buyer's currency.
    /// </summary>
    internal static IntegrationAccountStanding ToIntegration(ErpAccountStandingDto s, string currency) => new(
        s.AccountNumber,
        string.IsNullOrWhiteSpace(s.CurrencyCode) ? currency : s.CurrencyCode.Trim().ToUpperInvariant(),
        s.Balance,
        s.UnappliedCredit,
        s.Source,
        s.AsAt,
        s.Items.Select(i => new IntegrationStandingBill(
                i.BillId, i.Date, i.Reference, i.ServiceCode, i.Service, i.Amount, i.Paid, i.Owed))
            .ToList());

    /// <summary>
    /// NotAvailable is dropped because RunAsync adds only results where it is null.
    /// </summary>
    private static StandingRunResult Add(StandingRunResult a, StandingRunResult b) => new(
        a.Refreshed + b.Refreshed,
        a.Unchanged + b.Unchanged,
        a.Skipped + b.Skipped,
        a.MoreWaiting || b.MoreWaiting,
        null);
}
