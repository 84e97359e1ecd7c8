/*
 * Runs once after the host starts: it waits five seconds, then loads every statement workflow that
 * has generated statement JSON but a null customer name or a zero outstanding balance. For each
 * one it re-extracts the customer name, balance, charges, due date and currency code from that
 * JSON and writes them onto the workflow. All work uses one DI scope with one StatementsDbContext,
 * saving after every 100 rows and once more at the end. Cancellation and any other exception are
 * logged and end the task without being rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Statements.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Statements.Features.Statements;

/// <summary>
/// Background task that backfills denormalized fields for StatementWorkflows
/// that were created before these fields were added to the schema.
/// Runs once on application startup.
/// </summary>
public class StatementFieldsBackfillTask : BackgroundService
{
    /// <summary>
    /// ExecuteAsync creates a scope from this factory, so the StatementsDbContext is resolved and
    /// disposed within one run rather than held by the service.
    /// </summary>
    private IServiceScopeFactory _scopeFactory;
    private ILogger<StatementFieldsBackfillTask> _logger;

    public StatementFieldsBackfillTask(
        IServiceScopeFactory scopeFactory,
        ILogger<StatementFieldsBackfillTask> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a bit for the application to fully start
        await Task.Delay(5000, stoppingToken);

        // The startup delay sits outside this try, so a cancellation during the wait ends
        // ExecuteAsync as a cancelled task instead of reaching the catch below.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<StatementsDbContext>();

            // Find StatementWorkflows that need backfilling.
            // A workflow needs backfilling if it was generated before denormalized fields were added.
            var workflowsNeedingBackfill = await dbContext.StatementWorkflows
                .Where(w => w.GeneratedStatementJson != null &&
                           (w.CustomerName == null ||
                            w.OutstandingBalance == 0))
                .ToListAsync(stoppingToken);

            if (workflowsNeedingBackfill.Count == 0)
            {
                _logger.LogInformation("No workflows need denormalized field backfill");
                return;
            }

            _logger.LogInformation("Backfilling denormalized fields for {Count} workflows",
                workflowsNeedingBackfill.Count);

            int updated = 0;
            foreach (var workflow in workflowsNeedingBackfill)
            {
                // Checked once per row, so a shutdown stops the loop promptly; rows changed since
                // the last batch save are then not written.
                stoppingToken.ThrowIfCancellationRequested();

                var extracted = StatementDataExtractor.Extract(workflow.GeneratedStatementJson);
                workflow.PopulateDenormalizedFields(
                    extracted.CustomerName,
                    extracted.OutstandingBalance,
                    extracted.CurrentCharges,
                    extracted.DueDate);

                // Backfill CurrencyCode from the extracted statement data.
                var currencyResult = workflow.AssignCurrencyCode(extracted.CurrencyCode);
                // A rejected currency only logs a warning; the denormalized fields set above are
                // kept and the row still counts as updated.
                if (currencyResult.IsError)
                {
                    _logger.LogWarning("Skipped currency backfill for account {AccountNumber}: {Errors}",
                        workflow.AccountNumber,
                        string.Join(", ", currencyResult.Errors.Select(e => e.Description)));
                }

                // The count drives batching: with 250 rows, saves run after rows 100 and 200, and
                // the final save below writes the last 50.
                updated++;

                // Batch save every 100 records for efficiency
                if (updated % 100 == 0)
                {
                    await dbContext.SaveChangesAsync(stoppingToken);
                    _logger.LogDebug("Backfilled {Count} workflows so far", updated);
                }
            }

            // Save remaining
            await dbContext.SaveChangesAsync(stoppingToken);
            _logger.LogInformation("Backfill complete: updated {Count} workflows", updated);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Backfill cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backfill failed");
        }
    }
}
