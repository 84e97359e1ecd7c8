/*
 * Stores a workflow failure as a WorkflowErrorLog row through the injected context. If storing
 * fails, the failure is logged and not thrown, so callers reporting an error never get a second
 * exception from this call.
 */
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Domain;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Fiscalization-specific implementation of workflow error logging
/// </summary>
public class FiscalizationWorkflowErrorLogger : IWorkflowErrorLogger
{
    private readonly FiscalizationDbContext _dbContext;
    private readonly ILogger<FiscalizationWorkflowErrorLogger> _logger;

    public FiscalizationWorkflowErrorLogger(
        FiscalizationDbContext dbContext,
        ILogger<FiscalizationWorkflowErrorLogger> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task LogErrorAsync(
        Guid workflowId,
        string workflowType,
        string errorMessage,
        string? stackTrace = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var errorLog = WorkflowErrorLog.Create(workflowId, workflowType, errorMessage, stackTrace);
            _dbContext.WorkflowErrorLogs.Add(errorLog);
            // SaveChangesAsync writes every pending change tracked by this context instance, not
            // only the new log entry.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // If the save fails, the added entry stays tracked by the context, and this method
            // still returns normally.
            _logger.LogError(ex, "Failed to log workflow error for {WorkflowId}", workflowId);
        }
    }
}
