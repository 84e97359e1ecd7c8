/*
 * Builds a monitoring summary of statement workflows from three count queries run against one
 * database context. The first gives per-status counts and the overall total, the second counts the
 * two failed statuses, and the third counts workflows whose retry count has reached the configured
 * limit. Any exception is logged, and a summary with only the workflow type filled in is returned
 * instead.
 */
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Provides workflow status summary for statement generation workflows.
/// </summary>
public sealed class StatementWorkflowSummaryProvider : IWorkflowSummaryProvider
{
    private readonly IDbContextFactory<StatementsDbContext> _statementsFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<StatementWorkflowSummaryProvider> _logger;

    public StatementWorkflowSummaryProvider(
        IDbContextFactory<StatementsDbContext> statementsFactory,
        IConfiguration configuration,
        ILogger<StatementWorkflowSummaryProvider> logger)
    {
        _statementsFactory = statementsFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public string WorkflowType => "Statement";
    public string DisplayName => "Statements";

    public async Task<WorkflowStatusSummary> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var db = await _statementsFactory.CreateDbContextAsync(cancellationToken);

            // Status keys are the enum names as text. Statuses with no rows produce no group, so
            // they are absent from the dictionary rather than present with zero.
            var grouped = await db.StatementWorkflows
                .GroupBy(w => w.Status)
                .Select(g => new { Status = g.Key.ToString(), Count = g.Count() })
                .ToListAsync(cancellationToken);

            var failedCount = await db.StatementWorkflows
                .Where(w => w.Status == StatementWorkflowStatus.Failed_Generation || w.Status == StatementWorkflowStatus.Failed_Distribution)
                .CountAsync(cancellationToken);

            // When the key is missing, the default from WorkflowConfigurationKeys is used.
            var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
            // The stuck count ignores status. With a limit of 3, a workflow at RetryCount 3 counts
            // as stuck whatever its status, so it can also appear in the failed count.
            var stuckCount = await db.StatementWorkflows
                .Where(w => w.RetryCount >= maxRetries)
                .CountAsync(cancellationToken);

            return new WorkflowStatusSummary
            {
                WorkflowType = WorkflowType,
                StatusCounts = grouped.ToDictionary(x => x.Status, x => x.Count),
                TotalCount = grouped.Sum(x => x.Count),
                FailedCount = failedCount,
                StuckCount = stuckCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving statement workflow status summary");
            // Returning a near-empty summary keeps the monitoring view working when the database
            // is unavailable. The other fields stay at their initializer values, which is not the
            // same as the real counts being zero.
            return new WorkflowStatusSummary { WorkflowType = WorkflowType };
        }
    }
}
