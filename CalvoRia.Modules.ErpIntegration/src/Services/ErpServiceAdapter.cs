/*
 * Routes every IErpService call to a plugin implementation that is looked up by key from
 * dependency injection, using the name of the currently configured ErpSettings.ActiveProvider as
 * the key. GetActiveService reads the options monitor on each call, reuses the cached
 * implementation while the provider is unchanged, and resolves a new one under a lock when it
 * differs. Each forwarding method wraps both resolution and the forwarded call in try/catch. A
 * synchronous exception becomes an ErpErrors.UnexpectedError result, or null for the two lookup
 * methods, while faults inside the returned task reach the caller unchanged because those tasks
 * are not awaited here. The streaming method throws ErpStatementStreamException instead, since an
 * iterator cannot return an ErrorOr.
 */
using ErrorOr;

using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Errors;
using CalvoRia.SharedKernel.Models;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.ErpIntegration.Services;

/// <summary>
/// Dynamic routing adapter that resolves the active IErpService implementation.
/// Inspects ErpSettings.ActiveProvider at call time and resolves the keyed 
/// plugin from DI. This allows switching between ERP targets without 
/// restarting the application.
/// </summary>
public class ErpServiceAdapter : IErpService
{
    /// <summary>
    /// Used only to resolve the keyed plugin, so the plugin comes from the same provider (and
    /// scope) that created this adapter.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ErpServiceAdapter> _logger;
    private readonly IOptionsMonitor<ErpSettings> _erpSettingsMonitor;

    /// <summary>
    /// Holds the provider that _cachedService was resolved for, and is what the debug logs report.
    /// It is seeded in the constructor, but _cachedService starts null, so the first call always
    /// resolves a plugin regardless of this value.
    /// </summary>
    private ActiveErpProvider _resolvedProvider;
    private IErpService? _cachedService;
    /// <summary>
    /// Guards _resolvedProvider and _cachedService together, so a check never pairs a cached
    /// service with the name of a different provider.
    /// </summary>
    private readonly object _cacheLock = new();

    public ErpServiceAdapter(
        IServiceProvider serviceProvider,
        ILogger<ErpServiceAdapter> logger,
        IOptionsMonitor<ErpSettings> erpSettingsMonitor)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _erpSettingsMonitor = erpSettingsMonitor;
        // Only a snapshot for the startup log; later switches are detected by comparing against
        // CurrentValue in GetActiveService.
        _resolvedProvider = erpSettingsMonitor.CurrentValue.ActiveProvider;

        _logger.LogInformation(
            "ErpServiceAdapter initialized with active provider: {ActiveProvider}",
            _resolvedProvider);
    }

    /// <summary>
    /// Returns the plugin for the provider configured right now. Example: _resolvedProvider is A
    /// with a cached A service, and settings reload to B. The next call sees B != A, resolves the
    /// key "B", caches that service, and returns it; later calls under B hit the cache. If no
    /// service is registered under the key, GetRequiredKeyedService throws, and every caller's
    /// catch turns that into its failure result.
    /// </summary>
    private IErpService GetActiveService()
    {
        // Capture the current value safely
        var currentProvider = _erpSettingsMonitor.CurrentValue.ActiveProvider;

        lock (_cacheLock)
        {
            // Return cached service if provider hasn't changed
            if (_cachedService != null && currentProvider == _resolvedProvider)
            {
                return _cachedService;
            }

            // Provider changed or cache is empty — resolve new keyed service
            _resolvedProvider = currentProvider;
            // The key is the enum member's name (ToString), so plugins must be registered under
            // exactly that string.
            _cachedService = _serviceProvider.GetRequiredKeyedService<IErpService>(_resolvedProvider.ToString());

            _logger.LogDebug(
                "Resolved keyed ERP service implementation: {ServiceType}",
                _cachedService.GetType().FullName);

            return _cachedService;
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(CancellationToken cancellationToken = default)
    {
        // The try covers only resolving the plugin and starting its call; an exception thrown
        // later inside the returned task is not caught here.
        try
        {
            var service = GetActiveService();
            return service.GetActiveProviderAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get active ERP provider");
            // Only the exception message is carried into the error; the exception itself goes to
            // the log above.
            return Task.FromResult<ErrorOr<ActiveErpProvider>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
        ErpTransactionCreateDto transactionData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug("Creating ERP transaction via {Provider}", _resolvedProvider);
            return service.CreateTransactionAsync(transactionData, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route CreateTransaction to active provider");
            return Task.FromResult<ErrorOr<ErpTransactionResultDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug("Posting ERP transaction {TransactionId} via {Provider}", erpTransactionId, _resolvedProvider);
            return service.PostTransactionAsync(erpTransactionId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route PostTransaction to active provider");
            return Task.FromResult<ErrorOr<ErpPostingResultDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public Task<ErpTransactionResultDto?> FindTransactionBySoltevikIdAsync(
        string soltevikPaymentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug("Finding ERP transaction for Soltevik ID {SoltevikId} via {Provider}", soltevikPaymentId, _resolvedProvider);
            return service.FindTransactionBySoltevikIdAsync(soltevikPaymentId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route FindTransactionBySoltevikId to active provider");
            // A routing failure yields null, the same value as "no matching transaction", so
            // callers cannot tell the two apart from the result.
            return Task.FromResult<ErpTransactionResultDto?>(null);
        }
    }

    /// <inheritdoc />
    public Task<ErpTransactionResultDto?> FindExistingTransactionAsync(
        ErpTransactionLookup lookup,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug(
                "Finding existing ERP transaction for Soltevik ID {SoltevikId} (RRN {Rrn}) via {Provider}",
                lookup.SoltevikPaymentId, lookup.Rrn, _resolvedProvider);
            return service.FindExistingTransactionAsync(lookup, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route FindExistingTransaction to active provider");
            // As with FindTransactionBySoltevikIdAsync, a routing failure is reported as no match.
            return Task.FromResult<ErpTransactionResultDto?>(null);
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string accountNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug("Generating ERP statement for account {Account}, period {Year}-{Month} via {Provider}",
                accountNumber, periodYear, periodMonth, _resolvedProvider);
            return service.GenerateStatementAsync(accountNumber, periodYear, periodMonth, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GenerateStatement to active provider");
            return Task.FromResult<ErrorOr<ErpStatementResultDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
        ErpStatementFilterDto filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Resolution sits in its own try/catch because C# forbids yield return inside a try that
        // has a catch clause. Being an async iterator, this body runs only when enumeration
        // begins, so a routing failure surfaces on the first MoveNextAsync, not when the method is
        // called.
        IErpService service;
        try
        {
            service = GetActiveService();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetStatements to active provider");
            // Rethrown as a typed stream exception carrying an error code and ErrorType, since an
            // iterator has no ErrorOr return value to put the failure in.
            throw new ErpStatementStreamException("Erp.UnexpectedError", ex.Message, ErrorType.Unexpected, ex);
        }

        _logger.LogDebug("Streaming ERP statements with filter via {Provider}", _resolvedProvider);

        // Items are passed through one at a time without buffering. The [EnumeratorCancellation]
        // token, including one supplied through WithCancellation, is forwarded to the plugin's
        // stream, and errors raised mid-stream by the plugin propagate to the consumer unwrapped.
        await foreach (var item in service.GetStatementsStreamAsync(filter, cancellationToken).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            _logger.LogDebug("Getting full ERP transaction {TransactionId} via {Provider}", erpTransactionId, _resolvedProvider);
            return service.GetFullTransactionAsync(erpTransactionId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetFullTransaction to active provider");
            return Task.FromResult<ErrorOr<GenericErpTransactionDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
        CancellationToken cancellationToken = default)
    {
        // Unlike most methods here, this one and GetLatestBillingPeriodAsync log nothing before
        // forwarding.
        try
        {
            var service = GetActiveService();
            return service.GetBillingPeriodsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetBillingPeriods to active provider");
            return Task.FromResult<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    /// <inheritdoc />
    public Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var service = GetActiveService();
            return service.GetLatestBillingPeriodAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetLatestBillingPeriod to active provider");
            return Task.FromResult<ErrorOr<ErpBillingPeriodDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    // The currency overloads and the currency list are default interface members of IErpService; without these
    // forwards the adapter would answer them itself (empty list, currency dropped) instead of the active provider.
    public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string? accountNumber,
        int periodYear,
        int periodMonth,
        string currency,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The currency is forwarded unchanged, and accountNumber may be null in this overload,
            // unlike the three-argument one.
            return GetActiveService().GenerateStatementAsync(accountNumber, periodYear, periodMonth, currency, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GenerateStatement ({Currency}) to active provider", currency);
            return Task.FromResult<ErrorOr<ErpStatementResultDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    public Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(
        string currency,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // If the active plugin does not override this default interface member, the
            // interface's own default body runs on the plugin instance.
            return GetActiveService().GetLatestBillingPeriodAsync(currency, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetLatestBillingPeriod ({Currency}) to active provider", currency);
            return Task.FromResult<ErrorOr<ErpBillingPeriodDto>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }

    public Task<ErrorOr<IReadOnlyList<string>>> GetStatementCurrenciesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The result is whatever the plugin returns, including the interface default if the
            // plugin does not supply its own list.
            return GetActiveService().GetStatementCurrenciesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route GetStatementCurrencies to active provider");
            return Task.FromResult<ErrorOr<IReadOnlyList<string>>>(ErpErrors.UnexpectedError(ex.Message));
        }
    }
}
