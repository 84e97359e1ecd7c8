/*
 * Adapts the shared ERP service contract onto a bridge client. Each method forwards to the
 * matching `_bridge` call, then converts the bridge's contract models into shared DTOs through
 * `SageMapper`. Most methods hand bridge errors back unchanged as `ErrorOr` results. The
 * transaction lookup and the statements stream throw instead, because their return types cannot
 * carry an error list. The only state is the injected client and logger, and the statements stream
 * keeps its paging cursor in a local request record.
 */
using System.Runtime.CompilerServices;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts.Models;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.ErpPlugin.Sage;

/// <summary>
/// IErpService implementation that talks to the Sage Pastel Bridge.
/// </summary>
public sealed class SageErpService : IErpService
{
    /// <summary>
    /// Every method reaches the ERP through this client, so it carries all of this class's I/O and
    /// errors.
    /// </summary>
    private readonly IPastelBridgeClient _bridge;
    private readonly ILogger<SageErpService> _logger;

    public SageErpService(IPastelBridgeClient bridge, ILogger<SageErpService> logger)
    {
        _bridge = bridge;
        _logger = logger;
    }

    // The Sage plugin is always the active ERP provider by construction, so this is a static
    // answer rather than a config/connectivity probe. It does NOT touch the bridge, so it never fails.
    public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<ErrorOr<ActiveErpProvider>>(ActiveErpProvider.Sage);

    public async Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
        ErpTransactionCreateDto transactionData,
        CancellationToken cancellationToken = default)
    {
        // The caller's payment id goes to the bridge as a separate argument alongside the mapped
        // request.
        var result = await _bridge
            .CreateTransactionAsync(SageMapper.ToCreateRequest(transactionData), transactionData.SoltevikPaymentId, cancellationToken)
            .ConfigureAwait(false);

        // On success, the mapped result is copied with `with` so that BookedAmount and
        // BookedCurrency hold the caller's own Amount and Currency rather than values from the
        // bridge response. On failure, the error list becomes the result through ErrorOr's
        // implicit conversion.
        return result.Match<ErrorOr<ErpTransactionResultDto>>(
            v => SageMapper.ToErpTransactionResult(v) with
            {
                BookedAmount = transactionData.Amount,
                BookedCurrency = transactionData.Currency,
            },
            errors => errors);
    }

    public async Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .PostTransactionAsync(erpTransactionId, cancellationToken)
            .ConfigureAwait(false);

        return result.Match<ErrorOr<ErpPostingResultDto>>(
            v => SageMapper.ToErpPostingResult(v),
            errors => errors);
    }

    public async Task<ErpTransactionResultDto?> FindTransactionBySoltevikIdAsync(
        string soltevikPaymentId,
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .FindTransactionBySoltevikIdAsync(soltevikPaymentId, cancellationToken)
            .ConfigureAwait(false);

        // Only the first error is inspected to decide between "not found" and a failure.
        if (result.IsError)
        {
            // A genuinely-missing transaction comes back as a NotFound error rather than a
            // transport failure. Contract: return null for "not found".
            if (result.FirstError.Type == ErrorType.NotFound)
            {
                return null;
            }

            _logger.LogError(
                "Sage bridge FindTransactionBySoltevikIdAsync failed: {Code} {Description}",
                result.FirstError.Code, result.FirstError.Description);
            // The return type has no error channel, so any non-NotFound error reaches callers as
            // an exception after it has been logged.
            throw new InvalidOperationException(
                $"Sage bridge returned {result.FirstError.Code}: {result.FirstError.Description}");
        }

        return SageMapper.ToErpTransactionResultFromFull(result.Value);
    }

    /// <summary>
    /// Forwards to the overload that takes a currency, passing null for the currency.
    /// </summary>
    public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string accountNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default) =>
        GenerateStatementAsync(accountNumber, periodYear, periodMonth, (string?)null, cancellationToken);

    public async Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string accountNumber,
        int periodYear,
        int periodMonth,
        string? currency,
        CancellationToken cancellationToken = default)
    {
        // The currency, null or not, is passed straight to the bridge.
        var result = await _bridge
            .GenerateStatementAsync(accountNumber, periodYear, periodMonth, currency, cancellationToken)
            .ConfigureAwait(false);

        return result.Match<ErrorOr<ErpStatementResultDto>>(
            v => SageMapper.ToErpStatementResult(v),
            errors => errors);
    }

    // Page size we request from the bridge on every statements page.
    private const int StatementsPageSize = 250;

    /// <summary>
    /// Pages the bridge's statements listing one page at a time, yielding each
    /// <see cref="ErpStatementSummaryDto"/> as its page lands. Every request sets
    /// <see cref="StatementsQueryRequest.PageSize"/> to <see cref="StatementsPageSize"/> and
    /// moves <see cref="StatementsQueryRequest.AfterAccount"/> to each page's cursor.
    /// </summary>
    public async IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
        ErpStatementFilterDto filter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Whatever page size the filter mapping produced is replaced with StatementsPageSize.
        // Because `with` makes a copy, each later page gets its own request record.
        var request = SageMapper.ToStatementsQuery(filter) with { PageSize = StatementsPageSize };
        var finished = false;

        while (!finished)
        {
            // Through [EnumeratorCancellation], a token supplied via WithCancellation on the
            // enumerable reaches every page request.
            var result = await _bridge
                .GetStatementsAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // An async iterator cannot return ErrorOr, so an error becomes an exception carrying
            // its code, description and type. Rows from earlier pages have already been yielded by
            // then. For example, a failure on the third request comes after up to 500 rows have
            // been consumed.
            if (result.IsError)
            {
                throw new ErpStatementStreamException(
                    result.FirstError.Code,
                    result.FirstError.Description,
                    result.FirstError.Type);
            }

            var response = result.Value;
            // Rows are yielded as soon as their page arrives, so the consumer never waits for the
            // whole listing.
            foreach (var row in SageMapper.ToErpStatementsResult(response).Statements)
            {
                yield return row;
            }

            // A null or empty cursor ends the stream. Otherwise the next request repeats the same
            // filter with AfterAccount set to the returned cursor.
            if (string.IsNullOrEmpty(response.NextAfterAccount))
            {
                finished = true;
            }
            else
            {
                request = request with { AfterAccount = response.NextAfterAccount };
            }
        }
    }

    public async Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .GetBillingPeriodsAsync(cancellationToken)
            .ConfigureAwait(false);

        // The bridge's errors are returned unchanged.
        if (result.IsError)
        {
            return result.Errors;
        }

        // ToList runs the mapping immediately. An empty bridge list gives an empty successful
        // result, not an error.
        return ErrorOrFactory.From<IReadOnlyList<ErpBillingPeriodDto>>(
            result.Value.Select(SageMapper.ToErpBillingPeriod).ToList());
    }

    /// <summary>
    /// Forwards to the currency overload with a null currency.
    /// </summary>
    public Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        CancellationToken cancellationToken = default) =>
        GetLatestBillingPeriodAsync(currency: null, cancellationToken);

    public async Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        string? currency,
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .GetLatestBillingPeriodAsync(currency, cancellationToken)
            .ConfigureAwait(false);

        // The bridge's errors are passed through unchanged, with no logging here.
        if (result.IsError)
        {
            return result.Errors;
        }

        return SageMapper.ToErpBillingPeriod(result.Value);
    }

    public async Task<ErrorOr<IReadOnlyList<string>>> GetStatementCurrenciesAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .GetCurrenciesAsync(cancellationToken)
            .ConfigureAwait(false);

        if (result.IsError)
        {
            // NotFound is the only error type treated as success. Every other type falls through
            // to the refusal below.
            if (result.FirstError.Type == ErrorType.NotFound)
            {
                // Old bridge with no /currencies route — it predates per-currency databases, so
                // plain un-partitioned runs are correct there.
                _logger.LogInformation(
                    "Bridge does not expose /currencies ({Error}) — it predates per-currency "
                    + "databases, so statements are generated un-partitioned.",
                    result.FirstError.Description);
                // An empty list is how callers are told to run statements un-partitioned.
                return ErrorOrFactory.From<IReadOnlyList<string>>(Array.Empty<string>());
            }

            // Anything else must not read as "single-database install", or an outage would
            // silently generate un-partitioned statements.
            _logger.LogError(
                "Could not read the bridge's currencies ({Error}). Refusing to generate "
                + "statements: on a multi-database install an un-partitioned run would label "
                + "every statement with the default database's home currency.",
                result.FirstError.Description);
            return result.Errors;
        }

        // A successful list is returned as received from the bridge, with no mapping or filtering.
        return ErrorOrFactory.From<IReadOnlyList<string>>(result.Value);
    }

    /// <inheritdoc />
    public async Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        var result = await _bridge
            .GetFullTransactionAsync(erpTransactionId, cancellationToken)
            .ConfigureAwait(false);

        // Same pattern as the other pass-through methods: on success the value is mapped, and on
        // failure the errors are returned.
        return result.Match<ErrorOr<GenericErpTransactionDto>>(
            v => SageMapper.ToGenericErpTransaction(v),
            errors => errors);
    }
}
