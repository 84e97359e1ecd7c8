using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Infrastructure;

/// <summary>
/// Noop fallback registered for <see cref="IErpService"/> when no ERP provider implementation
/// is present (e.g. SharedKernel referenced without an ERP Infrastructure module):
/// ERP integration is turned OFF, so every capability reports that nothing is configured rather
/// than throwing on a missing service. Active Kintsugi/Standard resolution supersedes this Noop.
/// </summary>
internal sealed class NullErpService : IErpService
{
    /// <summary>
    /// Every failing member returns this one shared error. Callers can detect the unconfigured
    /// state by its "Erp.NotConfigured" code, whichever operation they called.
    /// </summary>
    private static readonly Error NotConfigured = Error.Failure(
        "Erp.NotConfigured",
        "No ERP provider has been configured. Configure an ERP provider in Settings before running ERP workflows.");

    /// <summary>
    /// This fails instead of returning ActiveErpProvider.None. Callers therefore get the same error
    /// here as from every other operation.
    /// </summary>
    public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ActiveErpProvider>>(NotConfigured);

    // A Noop fallback (ERP turned off) cannot create transactions: surface the failure.
    public Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
        ErpTransactionCreateDto transactionData,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ErpTransactionResultDto>>(NotConfigured);

    /// <summary>
    /// Posting fails with the same not-configured error, with no attempt to look up the transaction
    /// id.
    /// </summary>
    public Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ErpPostingResultDto>>(NotConfigured);

    // The lookup is a definitive "none found" (null) so callers can distinguish it from a lookup
    // failure, but a Noop fallback (ERP turned off) finds nothing.
    public Task<ErpTransactionResultDto?> FindTransactionBySoltevikIdAsync(
        string soltevikPaymentId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErpTransactionResultDto?>(null);

    /// <summary>
    /// The account and period arguments are ignored. Every period reports the same not-configured
    /// error.
    /// </summary>
    public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string accountNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ErpStatementResultDto>>(NotConfigured);

    // A Noop fallback (ERP turned off) has no transaction to return.
    public Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<GenericErpTransactionDto>>(NotConfigured);

    // A Noop fallback (ERP turned off) has no billing periods to return.
    public Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>>(NotConfigured);

    /// <summary>
    /// Unlike FindTransactionBySoltevikIdAsync, this returns an error rather than an empty result. A
    /// missing latest period is reported as a failure.
    /// </summary>
    public Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ErpBillingPeriodDto>>(NotConfigured);

    // A Noop fallback (ERP turned off) has no statements: the stream is empty.
    public IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
        ErpStatementFilterDto filter,
        CancellationToken cancellationToken = default)
        => AsyncEnumerable.Empty<ErpStatementSummaryDto>();
}
