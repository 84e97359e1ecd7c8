/*
 * Runs one generation pass for a single currency, or for all currencies when none is given. It
 * settles the account range and period, loads or creates the period's checkpoint, then walks the
 * ERP statement stream one account at a time, turning each into a generated workflow, a history
 * row and an event. Workflows, history rows and checkpoint changes all go through one context,
 * which is saved in batches, so they reach the database together. Finally the checkpoint is
 * deleted in the same save as the last batch.
 */
using System.Text.Json;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Plugins;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Features.Statements;

public partial class StatementGenerationHandler
{
    /// <summary>
    /// One generation pass: streams the ERP's statements for the configured account range and the
    /// period (the ERP's latest billing period when none is given), marks each account's workflow
    /// generated and publishes <see cref="StatementGeneratedEvent"/>. A failing account is recorded on
    /// its workflow and the pass goes on; a failing stream ends the pass with an error. Progress is
    /// saved every <see cref="BatchSaveSize"/> accounts with the period's checkpoint, so a re-run of
    /// an interrupted pass resumes after the last completed (numeric) account.
    /// </summary>
    private async Task<ErrorOr<Success>> ExecuteForCurrencyAsync(
        string? currency,
        int? periodYear,
        int? periodMonth,
        CancellationToken cancellationToken)
    {
        var startAccount = _configuration[ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementStartAccount)];
        var endAccount = _configuration[ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementEndAccount)];
        // Only both bounds blank together fail here; a single missing bound is passed to the ERP
        // as an empty string in the filter.
        if (string.IsNullOrWhiteSpace(startAccount) && string.IsNullOrWhiteSpace(endAccount)
            && !_erpCapabilities.ActiveSupportsUnboundedAccountRange)
        {
            return Error.Validation("Statements.AccountRangeRequired",
                $"{_erpCapabilities.ActiveProvider} needs {ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementStartAccount)} and {ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementEndAccount)}.");
        }

        int year, month;
        // The supplied period is used only when both year and month are given; either one alone
        // falls through to the ERP lookup.
        if (periodYear is { } y && periodMonth is { } m)
        {
            (year, month) = (y, m);
        }
        else
        {
            var period = currency is null
                ? await _erpService.GetLatestBillingPeriodAsync(cancellationToken)
                : await _erpService.GetLatestBillingPeriodAsync(currency, cancellationToken);
            // A year of 0 or less, or a month outside 1 to 12, is treated like an ERP error. The
            // previous UTC month is then used, so a run in January targets December of the year
            // before.
            if (!period.IsError && period.Value is { Year: > 0, Month: >= 1 and <= 12 } latest)
            {
                (year, month) = (latest.Year, latest.Month);
            }
            else
            {
                var previous = DateTimeOffset.UtcNow.AddMonths(-1);
                (year, month) = (previous.Year, previous.Month);
            }
        }

        // One checkpoint row per period; it resumes only the pass of the currency it was written by.
        var checkpoint = await _dbContext.StatementGenerationCheckpoints
            .FirstOrDefaultAsync(c => c.PeriodYear == year && c.PeriodMonth == month, cancellationToken);
        // Lexical account numbers cannot be ordered as decimals, so for them no checkpoint is
        // created or resumed from.
        var useCheckpoint = _erpCapabilities.ActiveAccountNumberKind != AccountNumberKind.Lexical;
        // A checkpoint written by another currency's pass is not resumed from. It is still the row
        // this pass overwrites, because the unique index allows only one checkpoint per period.
        decimal? resumeAfter = useCheckpoint && checkpoint is not null && checkpoint.Currency == currency
            ? checkpoint.LastCompletedAccount
            : null;
        if (useCheckpoint && checkpoint is null)
        {
            checkpoint = new StatementGenerationCheckpoint { PeriodYear = year, PeriodMonth = month };
            _dbContext.StatementGenerationCheckpoints.Add(checkpoint);
        }

        _logger.LogInformation("Generating statements for {Year}-{Month:D2}, currency {Currency}, accounts {Start}-{End}{Resume}",
            year, month, currency ?? "(any)", startAccount, endAccount,
            resumeAfter is null ? "" : $", resuming after {resumeAfter}");

        var filter = new ErpStatementFilterDto
        {
            StartAccountNumber = startAccount ?? string.Empty,
            EndAccountNumber = endAccount ?? string.Empty,
            PeriodYear = year,
            PeriodMonth = month,
            Currency = currency
        };
        int processed = 0, generated = 0, failed = 0;

        try
        {
            await foreach (var statement in _erpService.GetStatementsStreamAsync(filter, cancellationToken))
            {
                // The parse result is ignored; an account number that does not parse counts as 0,
                // both for the resume comparison and for the value written to the checkpoint.
                decimal.TryParse(statement.AccountNumber, out var accountValue);
                // With a checkpoint at 1500, accounts 1499 and 1500 are skipped and 1501 is
                // processed.
                if (resumeAfter is { } last && accountValue <= last)
                    continue;

                var workflow = await EnsureStatementWorkflowExistsAsync(year, month, statement.AccountNumber, currency, cancellationToken);
                // This account counts as failed but does not advance the checkpoint or the batch
                // counter.
                if (workflow is null)
                {
                    failed++;
                    continue;
                }

                try
                {
                    var oldStatus = workflow.Status;
                    // When the ERP sends no raw JSON, the whole statement DTO is serialized
                    // instead.
                    var json = string.IsNullOrWhiteSpace(statement.StatementJsonData)
                        ? JsonSerializer.Serialize(statement)
                        : statement.StatementJsonData;
                    // The statement's own currency takes precedence over the pass currency.
                    // MarkGenerated runs only after the assignment succeeds, and an error from
                    // either step marks the workflow Failed_Generation.
                    var result = workflow.AssignCurrencyCode(statement.CurrencyCode ?? currency);
                    if (!result.IsError)
                        result = workflow.MarkGenerated(json);

                    if (result.IsError)
                    {
                        await HandleWorkflowFailureAsync(workflow, StatementWorkflowStatus.Failed_Generation,
                            string.Join(", ", result.Errors.Select(e => e.Description)), null, cancellationToken);
                        failed++;
                    }
                    else
                    {
                        workflow.PopulateDenormalizedFields(statement.CustomerName, statement.TotalAmount,
                            statement.CurrentBalance, statement.ErpDueDate);
                        _dbContext.StatementWorkflowHistories.Add(new StatementWorkflowHistory
                        {
                            StatementWorkflowId = workflow.Id,
                            Timestamp = DateTimeOffset.UtcNow,
                            JobName = "StatementGenerationHandler",
                            IsError = false,
                            Message = $"Statement generated for account {workflow.AccountNumber}, period {workflow.GetPeriodDescription()}",
                            OldStatus = oldStatus,
                            NewStatus = workflow.Status
                        });
                        _eventPublisher.Publish(new StatementGeneratedEvent(workflow.Id, year, month));
                        generated++;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Statement generation failed for account {AccountNumber}", statement.AccountNumber);
                    await HandleWorkflowFailureAsync(workflow, StatementWorkflowStatus.Failed_Generation, ex.Message, ex.StackTrace, cancellationToken);
                    failed++;
                }

                // The checkpoint advances after every account, generated or failed, so a resumed
                // pass does not revisit accounts that failed. When the pass currency is null, null
                // is written, which the checkpoint model allows.
                if (checkpoint is not null)
                {
                    checkpoint.Currency = currency!;
                    checkpoint.LastCompletedAccount = accountValue;
                    checkpoint.LastUpdatedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }

                // With a BatchSaveSize of 100, saves happen after the 100th, 200th and later
                // processed accounts; any remainder is saved after the loop.
                if (++processed % BatchSaveSize == 0)
                    await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }
        catch (ErpStatementStreamException ex)
        {
            // Work done so far is kept, with the checkpoint, so the next run resumes after it.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogError(ex, "Statement stream failed after {Processed} accounts: {Code}", processed, ex.Code);
            // Only ErpStatementStreamException is handled here. Its error type becomes the numeric
            // type of a custom error that keeps the stream's code and message, and any other
            // exception propagates without this save.
            return Error.Custom((int)ex.ErrorType, ex.Code, ex.Message);
        }

        // A completed pass leaves no checkpoint, so the next run of the period starts afresh.
        if (checkpoint is not null)
            _dbContext.StatementGenerationCheckpoints.Remove(checkpoint);
        // This save writes the last partial batch and, when a checkpoint was used, its removal.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Statement generation for {Year}-{Month:D2}, currency {Currency}: {Generated} generated, {Failed} failed",
            year, month, currency ?? "(any)", generated, failed);
        return Result.Success;
    }
}
