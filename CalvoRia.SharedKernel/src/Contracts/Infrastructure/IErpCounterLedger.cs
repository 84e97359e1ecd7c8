using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Everything Syncit needs from a counter-system ERP, expressed in counter terms
/// rather than any particular ERP's tables.
/// </summary>
/// <remarks>
/// <para>
/// A counter sale is <b>debtor-less</b>: the payer is on the receipt, not in the ledger.
/// The implementation resolves a registered building/entity from the <c>ShortCode</c>
/// every payload carries and books the Dr 1100 / Cr Income pair against it.
/// Run the debtors-off validation first — debtors-on databases are not supported.
/// </para>
/// <para>
/// <b>Implementations must be thread-safe across concurrent Hangfire workers.</b>
/// Reads are presence-gated and time-windowed (the calling job journals and physically
/// paces its consumption), and the multi-row posting writes its batch rows plus every
/// per-debtor control-account adjustment inside one serialized transaction. The
/// control account is the implementation's internal company-wide accumulator; Syncit
/// never invents or addresses one.
/// </para>
/// <para>
/// <b>Idempotency</b>: posting the same <see cref="ErpCounterPostingDto.MetadataReference"/>
/// twice is impossible by construction — it is embedded in the stored reference field
/// and checked at the single place that writes the reference. The auto-generated
/// reference separator is a row-stamping detail; the check and the error are in terms
/// of the metadata reference.
/// </para>
/// </remarks>
public interface IErpCounterLedger
{
    /// <summary>
    /// Streams the registered parties. Filtered to registered parties only, so money for
    /// an unregistered building never imports merely by existing. Each party is its own
    /// id/sort/fetch/transform, so the read buffers nothing — one just-in-time page at
    /// ~16 MB resident per drain, the backing room-billing collection grows without bound
    /// and has no cursor; SysCode 4 is core Dalrofen infrastructure that does not disappear.
    /// </summary>
    IAsyncEnumerable<ErpCounterDebtorDto> GetDebtorsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole priced-service catalogue, nominal codes resolved to local ledger codes.
    /// Income/VAT set for every service, including Endpoint Discount — no carve-out.
    /// </summary>
    Task<ErrorOr<IReadOnlyList<ErpCounterServiceDto>>> GetServicesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>The route dimension each imported balance carries.</summary>
    Task<ErrorOr<IReadOnlyList<ErpCounterRouteDto>>> GetRoutesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The account's standing in the settlement currency, or an error when the account
    /// holds no balance in it.
    /// </summary>
    /// <remarks>
    /// The amount is the gross counter-ledger control balance, exposed read-only and
    /// signed debit-positive: a debt reads positive and a credit balance reads negative,
    /// with nothing netted or dropped. It is the figure the counter book itself reports.
    /// Syncit never writes a control account; nothing outside the counter-ledger connector
    /// reads this control account's figure back.
    /// </remarks>
    Task<ErrorOr<ErpAccountStandingDto>> GetAccountStandingAsync(
        string accountNumber,
        string currency,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The change series since a cursor. A counter-ledger cursor is a logical signed
    /// counter, projected into the byte array by the connector, so it can travel
    /// process-to-process and journal as exactly the envelope assertion derives by.
    /// </summary>
    /// <remarks>
    /// One pass covers both feeds — balance movements reduce onto the set, correction
    /// notes expand onto it — so <see cref="ErpChangedAccountsDto.BalanceCursor"/> and
    /// <see cref="ErpChangedAccountsDto.CorrectionNoteCursor"/> are always equal, and
    /// they are the same counter-ledger cursor.
    /// </remarks>
    Task<ErrorOr<ErpChangedAccountsDto>> GetChangedAccountsAsync(
        string? cursor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Posts a batch: one batch row and control-account balance accumulations, with a
    /// simple <see cref="ErpCounterEntryDto"/> row per line inside a single serialized
    /// transaction. Either every row commits or none do.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Idempotency.</b> Posting the same <see cref="ErpCounterPostingDto.MetadataReference"/>
    /// twice is impossible by construction: the metadata reference is embedded in every entry
    /// reference the batch writes, and checked at the single place that writes a reference.
    /// The auto-generated reference separator is a row-stamping detail invisible above this
    /// interface; the duplicate check and its error are in terms of the metadata reference.
    /// </para>
    /// <para>
    /// Every line's nominal codes are resolved up front, against the same resolved and
    /// access-checked catalogues the read paths use; a batch naming a code not on the
    /// ledger posts nothing.
    /// </para>
    /// </remarks>
    Task<ErrorOr<ErpCounterPostingResultDto>> PostAsync(
        ErpCounterPostingDto posting,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The posting already written under a metadata reference, or an error when none is
    /// found. The network-loss recovery path — a resend reconciles against that journal
    /// before posting again.
    /// </summary>
    Task<ErrorOr<ErpCounterPostingRecordDto>> FindAsync(
        string reference,
        CancellationToken cancellationToken = default);
}
