/*
 * Writes workflow failures as rows in the statements database and never lets a failure to write
 * reach the caller. Each call builds a WorkflowErrorLog entity, adds it to a fresh context and
 * saves it, logging instead of throwing if anything goes wrong.
 */
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Service for logging workflow errors to the database
/// </summary>
public class StatementWorkflowErrorLogger : IWorkflowErrorLogger
{
    private readonly IDbContextFactory<StatementsDbContext> _dbContextFactory;
    private readonly ILogger<StatementWorkflowErrorLogger> _logger;

    public StatementWorkflowErrorLogger(
        IDbContextFactory<StatementsDbContext> dbContextFactory,
        ILogger<StatementWorkflowErrorLogger> logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Logs a workflow error
    /// </summary>
    public async Task LogErrorAsync(
        Guid workflowId,
        string workflowType,
        string errorMessage,
        string? stackTrace = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A new context is created per call and disposed when the call ends, so concurrent
            // callers never share change tracking.
            await using var statementsDbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            var errorLog = WorkflowErrorLog.Create(
                workflowId,
                workflowType,
                errorMessage,
                stackTrace);

            statementsDbContext.WorkflowErrorLogs.Add(errorLog);
            await statementsDbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including cancellation, so a logging failure cannot
            // mask or replace the workflow error being reported; the record is simply lost and
            // only this log entry remains.
            _logger.LogError(ex, "Failed to log workflow error for {WorkflowId}", workflowId);
        }
    }
}
