/*
 * Pulls e-invoicing documents from the platform into a local queue, posts each queued document
 * into the active ERP's counter ledger, and reports each outcome back to the platform. RunAsync
 * drives a run in order. PullAsync pages through the platform from a cursor kept in the sync
 * state. PostOneAsync plans a document's entries and writes them one at a time, recording each ERP
 * id in PostedJson so a retry resumes where it stopped. ReportAsync then sends the documents
 * flagged by NeedsReport. Fail is where a document moves to Held or NeedsAttention and gets its
 * retry time, and ReplayAsync puts a document back in the queue.
 */
using System.Text.Json;
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing.Features.Counter;

/// <summary>Pulls the counter's transactions from the platform and posts them into the active ERP's counter ledger.</summary>
public sealed class CounterTransactionsHandler
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write
    /// PayloadJson and PostedJson and read them back, so both sides agree on the shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // 1m, 5m, 15m, then hourly. A document that keeps failing must not be retried in a tight loop.
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromHours(1),
    ];

    /// <summary>
    /// Sync state keys: the cursor lasts between runs so a pull resumes after the last page taken
    /// in, and the last-run entry holds the text of the latest CounterRunResult.
    /// </summary>
    public const string CursorName = "counter-cursor";
    public const string LastRunName = "last-run:counter";

    /// <summary>
    /// Together these cap one pull at 20 pages of 100, so at most 2000 documents are taken in per
    /// run; the rest wait behind the saved cursor for the next run.
    /// </summary>
    public const int PageSize = 100;
    public const int MaxPagesPerRun = 20;

    private readonly CounterLedgerResolver _ledgers;
    private readonly IEInvoicingPlatformClient _platform;
    private readonly EInvoicingDbContext _db;
    private readonly SyncStateStore _state;
    private readonly IOptionsMonitor<EInvoicingOptions> _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<CounterTransactionsHandler> _logger;

    public CounterTransactionsHandler(
        CounterLedgerResolver ledgers,
        IEInvoicingPlatformClient platform,
        EInvoicingDbContext db,
        SyncStateStore state,
        IOptionsMonitor<EInvoicingOptions> options,
        TimeProvider clock,
        ILogger<CounterTransactionsHandler> logger)
    {
        _ledgers = ledgers;
        _platform = platform;
        _db = db;
        _state = state;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Returns an error only when the site is not linked, the ERP has no counter ledger, or the
    /// pull fails; failures while posting or reporting are stored on each document and counted in
    /// the result instead.
    /// </summary>
    public async Task<ErrorOr<CounterRunResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.CurrentValue.IsLinked)
        {
            return PlatformErrors.NotLinkedError();
        }

        // A null ledger means the active provider cannot post counter documents, so the run stops
        // before pulling anything.
        var ledger = _ledgers.Resolve();
        if (ledger is null)
        {
            return Error.Failure("EInvoicing.NoErpSupport",
                $"The active ERP provider ('{_ledgers.ActiveProvider}') has no counter ledger.");
        }

        // 1. Take in anything new on the platform.
        var received = await PullAsync(cancellationToken).ConfigureAwait(false);
        if (received.IsError)
        {
            return received.Errors;
        }

        // 2. The products this site has pushed, by code.
        var productFunds = await _db.PushedRecords.AsNoTracking()
            .Where(r => r.Kind == PushedRecordKinds.Product)
            .ToDictionaryAsync(r => r.Key, r => r.Detail, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);

        // Both maps go to CounterPostingPlanner: the pushed product Detail keyed
        // case-insensitively by item code, and the debtors account for each tender type.
        var sundry = _options.CurrentValue.SundryDebtors;
        var now = _clock.GetUtcNow();

        // 3. Post what is pending, oldest first so a credit note finds its invoice already in the ERP.
        var due = await _db.CounterTransactions
            .Where(t => t.Status == CounterTransactionStatus.Pending
                     || t.Status == CounterTransactionStatus.Held)
            .OrderBy(t => t.FiscalisedAt)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var posted = 0;
        var held = 0;
        var attention = 0;

        // NeedsAttention documents are not queried, so they wait for ReplayAsync. Pending ones
        // always post; Held ones only once NextAttemptAtUtc has passed. Example: a Held document
        // due at 10:05 is skipped by a run at 10:03 and posted by one at 10:06.
        foreach (var tx in due.Where(t => t.Status == CounterTransactionStatus.Pending
                                          || t.NextAttemptAtUtc is null || t.NextAttemptAtUtc <= now))
        {
            await PostOneAsync(tx, ledger, productFunds, sundry, cancellationToken).ConfigureAwait(false);
            switch (tx.Status)
            {
                case CounterTransactionStatus.Posted: posted++; break;
                case CounterTransactionStatus.Held: held++; break;
                case CounterTransactionStatus.NeedsAttention: attention++; break;
            }
        }

        // 4. Tell the platform what happened to each one.
        var reported = await ReportAsync(cancellationToken).ConfigureAwait(false);

        // The note is set only when the platform answered that the counter feed is not supported.
        var result = new CounterRunResult(received.Value.Received, posted, held, attention, reported, received.Value.Note);
        await _state.SetAsync(LastRunName, result.ToString(), cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("E-invoicing {Result}", result);
        return result;
    }

    /// <summary>Re-queues one document, so it posts again on the next run.</summary>
    public async Task<bool> ReplayAsync(string documentId, CancellationToken cancellationToken = default)
    {
        // Posted documents are refused, so finished work is never queued again. Attempts and
        // PostedJson are kept, so a replay skips entries already written and the backoff carries
        // on from the current attempt count.
        var tx = await _db.CounterTransactions.FirstOrDefaultAsync(t => t.Id == documentId, cancellationToken).ConfigureAwait(false);
        if (tx is null || tx.Status == CounterTransactionStatus.Posted)
        {
            return false;
        }

        tx.Status = CounterTransactionStatus.Pending;
        tx.NextAttemptAtUtc = null;
        tx.UpdatedAtUtc = _clock.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<ErrorOr<(int Received, string? Note)>> PullAsync(CancellationToken cancellationToken)
    {
        var cursor = await _state.GetAsync(CursorName, cancellationToken).ConfigureAwait(false);
        var count = 0;

        for (var pageNo = 0; pageNo < MaxPagesPerRun; pageNo++)
        {
            var page = await _platform.GetCounterTransactionsAsync(cursor, PageSize, cancellationToken).ConfigureAwait(false);
            if (page.IsError)
            {
                // NotSupported does not fail the run: the capability is recorded and the documents
                // taken in so far are returned with the description as the note, so queued
                // documents still post.
                if (page.FirstError.Code == "EInvoicing.NotSupported")
                {
                    await _state.SetCapabilityAsync("counter-transactions", $"not available: {page.FirstError.Description}",
                        cancellationToken).ConfigureAwait(false);
                    return (count, page.FirstError.Description);
                }

                return page.Errors;
            }

            // A repeated document would break the key, so keep the first of any run with the same id.
            var items = page.Value.Items.Where(i => !string.IsNullOrWhiteSpace(i.Id))
                                        .GroupBy(i => i.Id).Select(g => g.First()).ToList();

            // Ids already stored are skipped, so pulling a page a second time adds nothing new.
            var ids = items.Select(i => i.Id).ToList();
            var known = await _db.CounterTransactions.Where(t => ids.Contains(t.Id)).Select(t => t.Id)
                                .ToListAsync(cancellationToken).ConfigureAwait(false);

            var now = _clock.GetUtcNow();
            foreach (var i in items.Where(d => !known.Contains(d.Id)))
            {
                // The whole item goes into PayloadJson so PostOneAsync can plan it again on any
                // later attempt without asking the platform.
                _db.CounterTransactions.Add(new CounterTransaction
                {
                    Id = i.Id,
                    DocumentNo = i.DocumentNo,
                    Type = i.Type,
                    AccountNo = i.AccountNo,
                    Currency = i.Currency,
                    Total = i.Total,
                    FiscalisedAt = i.FiscalisedAt,
                    PayloadJson = JsonSerializer.Serialize(i, Json),
                    ReceivedAtUtc = now,
                    UpdatedAtUtc = now,
                });
                count++;
            }

            // Each page is saved before the cursor moves, so a failure between the two repeats at
            // most one page, and the known-id check absorbs the repeat.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await _state.SetCapabilityAsync("counter-transactions", "available", cancellationToken).ConfigureAwait(false);

            // Only move on when the cursor really advances. A platform that returns a next cursor equal to the
            // one we sent would otherwise loop on the same page for the whole run.
            var moved = !string.IsNullOrEmpty(page.Value.NextCursor) && page.Value.NextCursor != cursor;
            if (moved)
            {
                cursor = page.Value.NextCursor;
                await _state.SetAsync(CursorName, cursor, cancellationToken).ConfigureAwait(false);
            }

            // Stops when the platform reports no more, returns an empty page, or the cursor did
            // not move.
            if (!page.Value.HasMore || page.Value.Items.Count == 0 || !moved)
            {
                return (count, null);
            }
        }

        return (count, null);
    }

    private async Task PostOneAsync(CounterTransaction tx, IErpCounterLedger ledger,
        IReadOnlyDictionary<string, string> productFunds, IReadOnlyDictionary<string, string> sundry,
        CancellationToken cancellationToken)
    {
        // Attempts rises before any outcome, so it is at least 1 when Fail uses it to pick a
        // backoff step.
        tx.Attempts++;
        tx.UpdatedAtUtc = _clock.GetUtcNow();

        var document = JsonSerializer.Deserialize<CounterTransactionDocument>(tx.PayloadJson, Json)!;
        var planned = CounterPostingPlanner.Plan(document, productFunds, sundry);
        // A planning error goes straight to NeedsAttention with no retry time, since the same
        // stored payload would plan the same way.
        if (planned.IsError)
        {
            Fail(tx, CounterTransactionStatus.NeedsAttention, planned.FirstError.Description);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // A credit note that reaches the counter before its invoice has nothing to reverse. If the original is
        // in this batch it posts first; otherwise we wait a short while rather than losing the entry.
        if (string.Equals(document.Type, "CreditNote", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(document.OriginalDocumentNo))
        {
            // The original is matched by DocumentNo among stored documents; a missing original and
            // one not yet Posted both hold the credit note with a backoff retry time.
            var original = await _db.CounterTransactions.AsNoTracking()
                .FirstOrDefaultAsync(t => t.DocumentNo == document.OriginalDocumentNo, cancellationToken).ConfigureAwait(false);
            if (original?.Status != CounterTransactionStatus.Posted)
            {
                Fail(tx, CounterTransactionStatus.Held, $"Waiting for the original document {document.OriginalDocumentNo} to be posted " +
                              $"({(original is null ? "not received yet" : original.Status.ToString())}).");
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Post the batch once. A bill that fails half way is retried, and anything that had already been written
        // is recognised by its reference rather than written a second time.
        var postedIds = JsonSerializer.Deserialize<Dictionary<string, string>>(tx.PostedJson, Json) ?? new();

        // postedIds maps each entry's Reference to the ERP id written for it; an entry whose
        // Reference is already present was written on an earlier attempt.
        foreach (var entry in planned.Value)
        {
            if (postedIds.ContainsKey(entry.Reference))
            {
                continue;
            }

            // A posting points its allocations at the bill it settles. Replace a planned "new bill to create"
            // reference with the one that was actually written, so a retry settles the right document.
            var toPost = entry with
            {
                Allocations = entry.Allocations.Select(a =>
                    a.BillId.StartsWith("@", StringComparison.Ordinal)
                    && postedIds.TryGetValue(a.BillId["@".Length..], out var writtenId)
                        ? a with { BillId = writtenId } : a).ToList(),
            };

            ErrorOr<ErpCounterPostingResultDto> result;
            // Network failures and timeouts not asked for by the caller become a Failure error, so
            // they back off and retry; a cancellation from the caller's token still propagates.
            try
            {
                result = await ledger.PostAsync(toPost, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                result = Error.Failure("EInvoicing.ErpUnreachable", ex.Message);
            }

            if (result.IsError)
            {
                var error = result.FirstError;

                // A validation or not-found rejection is a problem with the document or its data, and retrying
                // would fail the same way. Anything else, a missing rate included, is back off and retry.
                var retry = error.Type is not (ErrorType.Validation or ErrorType.NotFound)
                            || error.Code == "Sage.RateMissing";
                // Example: a Validation error gives NeedsAttention, while a Failure, a Conflict or
                // the rate-missing code gives Held.
                Fail(tx, retry ? CounterTransactionStatus.Held : CounterTransactionStatus.NeedsAttention,
                     $"{entry.Kind} {entry.Reference}: {error.Description}");
                // Ids written before this entry are saved, so the next attempt resumes at the
                // entry that failed.
                tx.PostedJson = JsonSerializer.Serialize(postedIds, Json);
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Saving after every entry keeps PostedJson in step with the ERP, so a stop after this
            // save never writes the same entry twice.
            postedIds[entry.Reference] = result.Value.ErpTransactionId;
            tx.PostedJson = JsonSerializer.Serialize(postedIds, Json);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Reached only when every planned entry has an ERP id, from this attempt or an earlier
        // one.
        tx.Status = CounterTransactionStatus.Posted;
        tx.NeedsReport = true;
        tx.LastError = null;
        tx.NextAttemptAtUtc = null;
        tx.UpdatedAtUtc = _clock.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private void Fail(CounterTransaction tx, CounterTransactionStatus status, string message)
    {
        // The platform hears about a failure only when the status changes or nothing has been
        // reported yet, so repeated holds in the same status send no new report.
        tx.NeedsReport |= tx.Status != status || tx.ReportedStatus is null;
        tx.Status = status;
        tx.LastError = message.Length > 2000 ? message[..2000] : message;
        // Example: on attempt 2 the index is min(2,4)-1 = 1, so the retry comes 5 minutes later;
        // attempt 6 gives min(6,4)-1 = 3, one hour. NeedsAttention gets no retry time.
        tx.NextAttemptAtUtc = status == CounterTransactionStatus.Held
            ? _clock.GetUtcNow() + Backoff[Math.Min(tx.Attempts, Backoff.Length) - 1]
            : null;
        _logger.LogWarning("Counter document {DocumentNo} {Status}: {Message}", tx.DocumentNo, status, message);
    }

    private async Task<int> ReportAsync(CancellationToken cancellationToken)
    {
        // Documents flagged by Fail or by a finished post are reported; the flag is cleared only
        // after the platform accepts the report.
        var pending = await _db.CounterTransactions.Where(t => t.NeedsReport).ToListAsync(cancellationToken).ConfigureAwait(false);
        var reported = 0;

        foreach (var tx in pending)
        {
            var ids = (JsonSerializer.Deserialize<Dictionary<string, string>>(tx.PostedJson, Json) ?? new())
                .Values.ToList();

            var report = await _platform.ReportPostingAsync(tx.Id,
                new CounterPostingReport(tx.Status.ToString(), ids, tx.LastError), cancellationToken).ConfigureAwait(false);

            if (report.IsError)
            {
                // NotSupported ends the loop, since every further report would fail the same way;
                // the remaining documents keep NeedsReport and are tried on a later run.
                if (report.FirstError.Code == "EInvoicing.NotSupported")
                {
                    await _state.SetCapabilityAsync("counter-posting-status",
                        $"not available: {report.FirstError.Description}", cancellationToken).ConfigureAwait(false);
                    break;
                }

                _logger.LogWarning("Reporting {DocumentNo} to the platform failed: {Error}", tx.DocumentNo, report.FirstError.Description);
                // Any other error leaves this document flagged and moves on to the next.
                continue;
            }

            tx.ReportedStatus = tx.Status.ToString();
            tx.NeedsReport = false;
            reported++;
        }

        // One save at the end writes the cleared flags; if it never runs, the accepted reports are
        // sent again next time.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return reported;
    }
}
