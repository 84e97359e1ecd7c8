/*
 * Builds the configuration page's snapshot from the module's store with untracked reads. It counts
 * active pushed records per kind and counter documents per status, lists up to 50 held or
 * needing-attention documents, and adds whatever SyncStateStore returns.
 */
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.EInvoicing.Services;

/// <summary>What the configuration page shows about the feeds.</summary>
public sealed record EInvoicingFeedSnapshot(
    IReadOnlyDictionary<string, int> ActiveRecords,
    IReadOnlyList<SyncStateEntry> State,
    IReadOnlyDictionary<CounterTransactionStatus, int> CounterByStatus,
    IReadOnlyList<CounterTransaction> CounterProblems);

/// <summary>Reads the feed tallies from the module's store.</summary>
public sealed class EInvoicingFeedStatus(EInvoicingDbContext db, SyncStateStore state)
{
    /// <summary>How many held or unpostable documents the page lists.</summary>
    public const int MaxProblems = 50;

    public async Task<EInvoicingFeedSnapshot> GetAsync(CancellationToken cancellationToken = default)
    {
        // The grouping runs in SQLite, and a kind with no active rows is absent from the
        // dictionary, so a missing key means zero.
        var active = await db.PushedRecords.AsNoTracking().Where(r => r.IsActive)
            .GroupBy(r => r.Kind).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, cancellationToken).ConfigureAwait(false);

        // As above, a status that no document has is missing from the dictionary, not present with
        // a count of zero.
        var byStatus = await db.CounterTransactions.AsNoTracking()
            .GroupBy(t => t.Status).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, cancellationToken).ConfigureAwait(false);

        // The oldest are listed first: with 70 problem documents, the page gets the 50 with the
        // earliest FiscalisedAt.
        var problems = await db.CounterTransactions.AsNoTracking()
            .Where(t => t.Status == CounterTransactionStatus.Held || t.Status == CounterTransactionStatus.NeedsAttention)
            .OrderBy(t => t.FiscalisedAt).Take(MaxProblems)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The queries run one after another because a DbContext does not allow concurrent
        // operations on one instance.
        return new EInvoicingFeedSnapshot(active, await state.GetAllAsync(cancellationToken).ConfigureAwait(false), byStatus, problems);
    }
}
