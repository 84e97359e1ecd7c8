using ErrorOr;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Universal ERP service interface that all ERP providers must implement.
/// </summary>
public interface IErpService
{
    /// <summary>
    /// Get the currently active ERP provider.
    /// </summary>
    /// <returns>The active ERP provider or error if none configured.</returns>
    Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a transaction in the active ERP system (draft/pending state).
    /// </summary>
    /// <param name="transactionData">Universal transaction data including multi-currency support.</param>
    /// <returns>ERP transaction result with external transaction ID.</returns>
    Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
        ErpTransactionCreateDto transactionData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Post a previously created transaction in the active ERP system.
    /// </summary>
    /// <param name="erpTransactionId">External transaction ID from the active ERP.</param>
    /// <returns>ERP posting result with status and timing information.</returns>
    Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Find transaction by universal payment identifier.
    /// </summary>
    /// <param name="soltevikPaymentId">Universal payment identifier.</param>
    /// <returns>Transaction result if found, null if not found.</returns>
    Task<ErpTransactionResultDto> FindTransactionBySoltevikIdAsync(
        string soltevikPaymentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate and create bills in Sage 300 for customers with overdue/unpaid invoices
    /// for a specific billing period. ONLY creates statements for customers who have
    /// outstanding invoice amounts (OutstandingAmount > 0). Skips credit notes and
    /// customers with no outstanding balance.
    /// </summary>
    /// <param name="accountNumber">Optional single account filter (null = all customers with outstanding balance).</param>
    /// <param name="periodYear">Sage accounting year (e.g., 2025).</param>
    /// <param name="periodMonth">Sage accounting month (1-12).</param>
    Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string? accountNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GenerateStatementAsync(string?, int, int, CancellationToken)"/>
    Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string? accountNumber,
        int periodYear,
        int periodMonth,
        string currency,
        CancellationToken cancellationToken = default)
        => GenerateStatementAsync(accountNumber, periodYear, periodMonth, cancellationToken);

    /// <summary>
    /// Get list of available billing periods from Sage 300.
    /// </summary>
    Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the most recent billing period from the active ERP.
    /// </summary>
    Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the full transaction from the active ERP by its external transaction ID.
    /// </summary>
    /// <param name="erpTransactionId">External transaction ID from the active ERP.</param>
    Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stream statements from Sage 300 matching the supplied filter.
    /// Returns IAsyncEnumerable for memory-efficient processing of large result sets (3000+ accounts).
    /// Consumer controls the pace of iteration - enables pause/resume for time-window batching.
    /// </summary>
    /// <param name="filter">Statement filter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Async enumerable of statements (one per account).</returns>
    IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
        ErpStatementFilterDto filter,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IErpService.GetLatestBillingPeriodAsync(CancellationToken)"/>
    Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        string currency,
        CancellationToken cancellationToken = default)
        => GetLatestBillingPeriodAsync(cancellationToken);

    /// <summary>
    /// Gets the ISO currency codes for which the active ERP provider has enough
    /// accounting configuration to generate statements. Currencies included in
    /// the AppSettings <c>BlockedStatementCurrencies</c> filter are filtered
    /// out by the implementation; consumers don't need to re-apply the filter.
    /// Returns an empty list when the provider has no schedulable configuration
    /// (e.g. Sage 300 with no A/R accounts wired). Default implementation
    /// returns an empty list so non-Sage providers don't need to override.
    /// </summary>
    Task<ErrorOr<IReadOnlyList<string>>> GetStatementCurrenciesAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult(ErrorOrFactory.From<IReadOnlyList<string>>(Array.Empty<string>()));

    /// <summary>
    /// Find an existing ERP transaction by the supplied lookup context. Each
    /// provider is responsible for picking the OLAP field path that maps to the
    /// identifier the lookup carries.
    /// </summary>
    /// <param name="lookup">Universal payment identifier plus optional ERP-native fields.</param>
    /// <returns>The matching ERP transaction, or null when nothing matches.</returns>
    Task<ErpTransactionResultDto> FindExistingTransactionAsync(
        ErpTransactionLookup lookup,
        CancellationToken cancellationToken = default)
        => FindTransactionBySoltevikIdAsync(lookup.SoltevikPaymentId, cancellationToken);
}
