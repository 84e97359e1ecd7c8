using CalvoRia.SharedKernel.Models;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Pull-side source of the ERP's currency rates, delivered without exposing the
/// ERP's identity to the callers or to Syncit. The sanctioned pull for USD
/// triangle-rate discovery until the Soltevik push port lands.
/// </summary>
/// <remarks>
/// Lifetime is tenant-instance-scoped, following the path the feed reads through
/// when a host wires one. Stream the whole feed exhaustively, with no latest/tail
/// assumption and no client-side source filtering, and order rows by session then
/// source ModIndex. Threading is caller-owned; cancellation is honored
/// cooperatively. The feed has no cursor — assertion is wholesale full-state
/// replacement.
/// </remarks>
public interface IErpCurrencyRateFeed
{
    /// <summary>
    /// The whole currency rate feed — every row, exhaustively.
    /// </summary>
    Task<IReadOnlyList<ErpCurrencyRateDto>> GetCurrencyRatesAsync(
        CancellationToken cancellationToken = default);
}
