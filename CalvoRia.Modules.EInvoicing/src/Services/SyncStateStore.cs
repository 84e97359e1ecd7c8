namespace CalvoRia.Modules.EInvoicing.Services;

using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Infrastructure;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// THE single home of the cursor, the watermark and the capability registry —
/// the typed prefixed keys this plugin used to carry in the host's raw key-value
/// store.
///
/// The names are case-sensitive and stored verbatim: a capability is made findable
/// by appending the literal endpoint path to `capability:`, and the host's shim
/// wrote with `row.Value = value.Length > MaxValueLength ? value[..Max] : value`
/// — truncate to 4000. Kept byte-for-byte.
/// </summary>
public sealed class SyncStateStore(EInvoicingDbContext db, TimeProvider clock) {
    public async Task<string?> GetAsync(string name, CancellationToken cancellationToken = default) {
        SyncStateEntry? row = await db.SyncState.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Name == name, cancellationToken).ConfigureAwait(false);

        // Returns null when no row has this name.
        return row?.Value;
    }

    /// <summary>
    /// Overwrites by <c>Name</c> — the host's helper's contract, kept — and
    /// stamps <c>UpdatedAtUtc</c> from the injected clock rather than `DateTime.UtcNow`.
    /// </summary>
    public async Task SetAsync(string name, string value, CancellationToken cancellationToken = default) {
        // This query is tracked, unlike the reads, so the changes to an existing row below are
        // picked up by SaveChangesAsync.
        SyncStateEntry? row = await db.SyncState.FirstOrDefaultAsync(e => e.Name == name, cancellationToken)
            .ConfigureAwait(false);

        // The first write for a name inserts the row. Later writes overwrite that same row.
        if (row is null) {
            row = new SyncStateEntry { Name = name };
            db.SyncState.Add(row);
        }

        // Values over 4000 characters are cut, not rejected. A 4500-character value reads back as
        // its first 4000 characters.
        row.Value = value.Length > 4000 ? value[..4000] : value;
        row.UpdatedAtUtc = clock.GetUtcNow();

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordered by Name so listings come out in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<SyncStateEntry>> GetAllAsync(CancellationToken cancellationToken = default)
        => await db.SyncState.AsNoTracking().OrderBy(e => e.Name).ToListAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>Records an endpoint the platform demonstrably does not serve.</summary>
    public Task SetCapabilityAsync(string endpoint, string note, CancellationToken cancellationToken = default)
        => SetAsync($"capability:{endpoint}", note, cancellationToken);
}
