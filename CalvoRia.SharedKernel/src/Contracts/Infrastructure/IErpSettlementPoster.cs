using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Settlement-journal port — posts the customers-ledger rows for a soltevik settlement.
/// </summary>
/// <remarks>
/// One call is one command: a single-leg settlement is one CreditSale; a signed-group
/// settlement is one PostBatch carrying every member's leg, atomic across all of them.
/// The per-row body is whatever the debtor's existing sales look like under the source
/// settlement's own actor — never the tenant operator.
/// </remarks>
public interface IErpSettlementPoster
{
    /// <summary>
    /// Posts the settlement's customers-ledger rows.
    /// </summary>
    /// <param name="request">
    /// Deliberately CarrierFileId-free: correlation is the settlement GUID.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>One leg per request leg, in request order.</returns>
    Task<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>> PostSettlementAsync(
        ErpSettlementPostingRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether a leg for (account, settlement, currency) already exists.
    /// </summary>
    Task<ErrorOr<ErpSettlementLegResult>> FindSettlementLegAsync(
        ErpSettlementLegLookup lookup,
        CancellationToken cancellationToken = default);
}
