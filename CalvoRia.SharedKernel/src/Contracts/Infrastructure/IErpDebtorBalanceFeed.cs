using CalvoRia.SharedKernel.Models;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Streaming pull over the ERP's debtor ledger balances — the typed interface over
/// whatever access path the ERP exposes, gated by the ERP's own IT rollout switch.
/// </summary>
/// <remarks>
/// <para>
/// Lifetime is socket-bound, exactly like the account reads: the feed resolves
/// the realm DSN from the current realm scope, so a host must be scoped inside
/// a socket-bound realm first. Threading is caller-owned (driven on the envelope's own
/// socket thread). Cancellation is honored cooperatively.
/// </para>
/// <para>
/// <b>There is no cursor on this feed.</b> Assertion is wholesale, idempotent
/// full-state replacement: stream the whole snapshot on every pass, persist it, and
/// derive a bounded cursorless broad range as the min/max settlement over the persisted
/// snapshot. The envelope is the only cursor and its timestamp is the only freshness
/// declaration. An exhaustive read with no latest/tail assumption — rows are never
/// ordered by the unindexed Date_Entered column.
/// </para>
/// <para>
/// <b>Source trap:</b> RoomBilling Source = "kk" also matches "Kit Kat", so every
/// drain filters on the full close token (" kk:"), applied server-side in the
/// inner query. Never barcode-filter this feed.
/// </para>
/// </remarks>
public interface IErpDebtorBalanceFeed
{
    /// <summary>
    /// Streams debtor balance rows matching <paramref name="filter"/>.
    /// </summary>
    IAsyncEnumerable<ErpDebtorBalanceDto> GetDebtorBalancesStreamAsync(
        ErpDebtorBalanceFilterDto filter,
        CancellationToken cancellationToken = default);
}
