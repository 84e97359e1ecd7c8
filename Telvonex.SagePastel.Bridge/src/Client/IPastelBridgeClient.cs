/*
 * Declares the operations Sync uses against the bridge. They cover creating, posting and looking
 * up transactions, statements, billing periods and currencies, settlement journals, and health and
 * version checks. Creation and one lookup are keyed by the payment id, while posting and the full
 * read take the ERP transaction id.
 */
using ErrorOr;
using Telvonex.SagePastel.Bridge.Contracts.Models;

namespace Telvonex.SagePastel.Bridge.Client;

/// <summary>
/// The bridge's local HTTP API as Sync sees it. Every call answers an <see cref="ErrorOr{TValue}"/>:
/// 404 is <see cref="ErrorType.NotFound"/>, 401 is <c>Sage.Unauthorized</c>, a bridge that cannot be
/// reached is <c>Sage.Unreachable</c>.
/// </summary>
public interface IPastelBridgeClient
{
    /// <summary>
    /// Keyed by the payment id, so submitting the same payment again addresses the same
    /// transaction.
    /// </summary>
    Task<ErrorOr<CreateTransactionResponse>> CreateTransactionAsync(CreateTransactionRequest request, string soltevikPaymentId, CancellationToken cancellationToken = default);
    Task<ErrorOr<PostTransactionResponse>> PostTransactionAsync(string erpTransactionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Finds the transaction, if any, that was created for a payment id.
    /// </summary>
    Task<ErrorOr<FullTransactionResponse>> FindTransactionBySoltevikIdAsync(string soltevikPaymentId, CancellationToken cancellationToken = default);
    Task<ErrorOr<FullTransactionResponse>> GetFullTransactionAsync(string erpTransactionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Currency is optional, and a null or blank value leaves it out of the request.
    /// </summary>
    Task<ErrorOr<StatementResponse>> GenerateStatementAsync(string accountNumber, int periodYear, int periodMonth, string? currency, CancellationToken cancellationToken = default);
    Task<ErrorOr<StatementsResponse>> GetStatementsAsync(StatementsQueryRequest request, CancellationToken cancellationToken = default);
    Task<ErrorOr<List<BillingPeriod>>> GetBillingPeriodsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A null or blank currency sends no currency filter.
    /// </summary>
    Task<ErrorOr<BillingPeriod>> GetLatestBillingPeriodAsync(string? currency, CancellationToken cancellationToken = default);
    Task<ErrorOr<List<string>>> GetCurrenciesAsync(CancellationToken cancellationToken = default);
    Task<ErrorOr<SettlementJournalResponse>> PostSettlementJournalAsync(SettlementJournalRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Finds one leg of a settlement journal by its reference within a currency.
    /// </summary>
    Task<ErrorOr<SettlementJournalLegResult>> FindSettlementLegAsync(string reference, string currency, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetHealthAsync and GetVersionAsync take no input and are suited to checking the bridge
    /// before other calls.
    /// </summary>
    Task<ErrorOr<HealthResponse>> GetHealthAsync(CancellationToken cancellationToken = default);
    Task<ErrorOr<VersionResponse>> GetVersionAsync(CancellationToken cancellationToken = default);
}
