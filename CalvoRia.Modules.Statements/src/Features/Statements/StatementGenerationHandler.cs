/*
 * Drives monthly statement generation by asking the ERP for its statement currencies and running
 * one generation pass per currency through ExecuteForCurrencyAsync, in order, stopping at the
 * first pass that returns errors. If the ERP call fails, nothing is generated; if it returns no
 * currencies, a single pass runs with a null currency. One helper finds or creates the workflow
 * for an account and period, adding a new version once the current one has reached Generated. The
 * other records a failure, counts the retry and escalates to manual review. Both add rows to the
 * shared context without saving them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Statements.Domain;
using ErrorOr;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using CalvoRia.Modules.Statements.Application;
using CalvoRia.SharedKernel.Contracts.Plugins;
using CalvoRia.Modules.Statements.Infrastructure;

namespace CalvoRia.Modules.Statements.Features.Statements;

/// <summary>
/// Handler for the monthly statement generation job.
/// Runs one generation pass per statement currency reported by the ERP.
/// </summary>
public partial class StatementGenerationHandler
{
    /// <summary>
    /// All dependencies are injected once and never reassigned; _dbContext is the context the
    /// helpers add workflows and history rows to.
    /// </summary>
    private readonly IStatementDbContext _dbContext;
    private readonly IErpService _erpService;
    private readonly IWorkflowErrorLogger _errorLogger;
    private readonly IConfiguration _configuration;
    private readonly IErpProviderCapabilities _erpCapabilities;
    private readonly ILogger<StatementGenerationHandler> _logger;
    private readonly IEventPublisher<StatementsDbContext> _eventPublisher;
    private const int BatchSaveSize = 50;

    public StatementGenerationHandler(
        IStatementDbContext dbContext,
        IErpService erpService,
        IWorkflowErrorLogger errorLogger,
        IConfiguration configuration,
        IErpProviderCapabilities erpCapabilities,
        ILogger<StatementGenerationHandler> logger,
        IEventPublisher<StatementsDbContext> eventPublisher)
    {
        _dbContext = dbContext;
        _erpService = erpService;
        _errorLogger = errorLogger;
        _configuration = configuration;
        _erpCapabilities = erpCapabilities;
        _logger = logger;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// Executes statement generation once for every statement currency the ERP reports,
    /// or once without a currency when none are reported. Stops at the first failing pass.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteAsync(
        int? periodYear = null,
        int? periodMonth = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting statement generation process");

        // Resolve the statements currencies from the configured ERP.
        var currenciesResult = await _erpService.GetStatementCurrenciesAsync(cancellationToken);

        // Abort rather than generate un-partitioned when the currencies cannot be resolved.
        if (currenciesResult.IsError)
        {
            _logger.LogError("Statement generation aborted: could not resolve the ERP's statement currencies ({Error}). Generating un-partitioned would label every statement with the default database's home currency.",
                string.Join(", ", currenciesResult.Errors.Select(e => e.Description)));
            // Returns the ERP's own error list to the caller; no currency pass has run at this
            // point.
            return currenciesResult.Errors;
        }

        // No statements currencies resolved: generate once with no currency.
        IReadOnlyList<string?> currencies = currenciesResult.Value is { Count: > 0 }
            ? new List<string?>(currenciesResult.Value.Select(c => c))
            : new List<string?> { null };

        // Example: an ERP result of USD and EUR gives two passes plus this log line, while an
        // empty or null list gives the single null-currency pass and no log line.
        if (currenciesResult.Value is { Count: > 0 })
            _logger.LogInformation("Statement generation fans out per currency: {Currencies}", string.Join(", ", currencies));

        // Passes run one after another, not in parallel; a failing currency returns its errors at
        // once, so later currencies in the list are not attempted and earlier passes are not
        // undone here.
        foreach (var currency in currencies)
        {
            var currencyResult = await ExecuteForCurrencyAsync(
                currency, periodYear, periodMonth, cancellationToken);
            if (currencyResult.IsError)
                return currencyResult.Errors;
        }

        return Result.Success;
    }

    /// <summary>
    /// Records one failed attempt on the workflow: its status change, retry count, an error log
    /// entry and a history row. Nothing is saved here; the workflow changes and the history row
    /// stay pending on _dbContext until the caller saves.
    /// </summary>
    private async Task HandleWorkflowFailureAsync(
        StatementWorkflow workflow,
        StatementWorkflowStatus failedStatus,
        string? errorMessage,
        string? stackTrace,
        CancellationToken cancellationToken)
    {
        // Captured before MarkFailed so the history row shows the transition from the status the
        // workflow had before this failure.
        var oldStatus = workflow.Status;
        workflow.MarkFailed(failedStatus, errorMessage);
        workflow.IncrementRetry();

        await _errorLogger.LogErrorAsync(workflow.Id, "Statement", errorMessage, stackTrace, cancellationToken);

        // Check for too many retries - mark for manual review once the configured limit (default 5) is reached
        var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);

        // Compared after IncrementRetry, so with a limit of 5 the failure that brings RetryCount
        // to 5 triggers manual review, not the one after it.
        if (workflow.RetryCount >= maxRetries)
        {
            workflow.MarkForManualReview($"Max retries ({maxRetries}) exceeded: {errorMessage}");
        }

        // NewStatus reads workflow.Status after any MarkForManualReview, so the history row shows
        // the final status of this failure.
        _dbContext.StatementWorkflowHistories.Add(new StatementWorkflowHistory
        {
            StatementWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = "StatementGenerationHandler",
            IsError = true,
            Message = $"Failed: {errorMessage}",
            OldStatus = oldStatus,
            NewStatus = workflow.Status
        });
    }

    /// <summary>
    /// Returns the workflow that generation should use for one account and period. That is the
    /// latest version if it is still before Generated, otherwise a newly added next version, or
    /// version 1 when none exists. Returns null only when StatementWorkflow.Create rejects the
    /// input, after logging its errors.
    /// </summary>
    private async Task<StatementWorkflow?> EnsureStatementWorkflowExistsAsync(
        int year,
        int month,
        string accountNumber,
        string? currency,
        CancellationToken cancellationToken)
    {
        // Period + account key, scoped to the currency when one is given.
        IQueryable<StatementWorkflow> identityQuery = _dbContext.StatementWorkflows
            .Where(w => w.PeriodYear == year && w.PeriodMonth == month && w.AccountNumber == accountNumber);
        // With a null currency no currency filter is applied, so workflows of any currency for
        // this account and period match.
        if (currency != null)
            identityQuery = identityQuery.Where(w => w.CurrencyCode == currency);

        // Find the current workflow for this account+period (highest version).
        var existingWorkflow = await identityQuery
            .OrderByDescending(w => w.Version)
            .FirstOrDefaultAsync(cancellationToken);

        // Relies on the order of the status enum: any value below Generated counts as unfinished,
        // so that workflow is reused instead of versioned.
        if (existingWorkflow != null)
        {
            // If the current version has not yet reached Generated, return it.
            if (existingWorkflow.Status < StatementWorkflowStatus.Generated)
            {
                return existingWorkflow;
            }

            // Current version is finalized.
            // Create a new version so corrected statements get their own workflow.
            int maxVersion = await identityQuery
                .MaxAsync(w => (int?)w.Version, cancellationToken) ?? 1;
            // Example: versions 1 and 2 exist and version 2 is Generated, so the max is 2 and
            // version 3 is created; the ?? 1 fallback only applies if MaxAsync finds no version.
            int newVersion = maxVersion + 1;

            var newWorkflowResult = StatementWorkflow.Create(year, month, accountNumber, newVersion, currency);

            if (newWorkflowResult.IsError)
            {
                _logger.LogError("Failed to create version {Version} workflow for account {AccountNumber}: {Errors}",
                    newVersion, accountNumber, string.Join(", ", newWorkflowResult.Errors.Select(e => e.Description)));
                return null;
            }

            var newWorkflow = newWorkflowResult.Value;
            // Added to the context only; the new row and its history entry are written when the
            // caller saves.
            _dbContext.StatementWorkflows.Add(newWorkflow);

            // Add history record for creation
            _dbContext.StatementWorkflowHistories.Add(new StatementWorkflowHistory
            {
                StatementWorkflowId = newWorkflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                JobName = "StatementGenerationHandler",
                IsError = false,
                Message = $"Created version {newVersion} for account {accountNumber}, period {year}-{month:D2} (previous version was {existingWorkflow.Status})",
                OldStatus = null,
                NewStatus = StatementWorkflowStatus.PendingGeneration
            });

            _logger.LogInformation("Created version {Version} statement workflow for account {AccountNumber}, period {Year}-{Month}",
                newVersion, accountNumber, year, month);

            return newWorkflow;
        }
        else
        {
            // No existing workflow - create version 1
            int version = 1;

            // Same creation path as the versioning branch, but fixed at version 1 and with a
            // history message that mentions no previous version.
            var newWorkflowResult = StatementWorkflow.Create(year, month, accountNumber, version, currency);

            if (newWorkflowResult.IsError)
            {
                _logger.LogError("Failed to create statement workflow for account {AccountNumber}: {Errors}",
                    accountNumber, string.Join(", ", newWorkflowResult.Errors.Select(e => e.Description)));
                return null;
            }

            var newWorkflow = newWorkflowResult.Value;
            _dbContext.StatementWorkflows.Add(newWorkflow);

            // Add history record for creation
            _dbContext.StatementWorkflowHistories.Add(new StatementWorkflowHistory
            {
                StatementWorkflowId = newWorkflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                JobName = "StatementGenerationHandler",
                IsError = false,
                Message = $"Created statement workflow for account {accountNumber}, period {year}-{month:D2}",
                OldStatus = null,
                NewStatus = StatementWorkflowStatus.PendingGeneration
            });

            // First versions are logged at Debug level, while new versions in the branch above are
            // logged at Information.
            _logger.LogDebug("Created new statement workflow for account {AccountNumber}, period {Year}-{Month}",
                accountNumber, year, month);

            return newWorkflow;
        }
    }
}
