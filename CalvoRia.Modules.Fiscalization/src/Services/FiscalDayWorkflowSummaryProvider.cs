/*
 * Builds a monitoring snapshot of fiscal day workflow rows: a count per status, a total, a failed
 * count and a stuck count. GetAsync creates its own short-lived context from the factory and runs
 * three separate queries against FiscalDayWorkflows. It then merges the results into one
 * WorkflowStatusSummary. Any exception is logged, and the caller gets a summary with only
 * WorkflowType set instead of an error.
 */
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Provides workflow status summaries for FiscalDay workflows
/// </summary>
public sealed class FiscalDayWorkflowSummaryProvider : IWorkflowSummaryProvider
{
    /// <summary>
    /// A factory rather than a single context, so each GetAsync call gets its own context and
    /// disposes it when the call ends.
    /// </summary>
    private readonly IDbContextFactory<FiscalizationDbContext> _fiscalizationFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<FiscalDayWorkflowSummaryProvider> _logger;

    public FiscalDayWorkflowSummaryProvider(
        IDbContextFactory<FiscalizationDbContext> fiscalizationFactory,
        IConfiguration configuration,
        ILogger<FiscalDayWorkflowSummaryProvider> logger)
    {
        _fiscalizationFactory = fiscalizationFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public string WorkflowType => "FiscalDay";
    public string DisplayName => "Fiscal days";

    public async Task<WorkflowStatusSummary> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _fiscalizationFactory.CreateDbContextAsync(cancellationToken);
            
            // Get status counts
            var statusCounts = await context.FiscalDayWorkflows
                .GroupBy(w => w.Status)
                .Select(g => new { Status = g.Key.ToString(), Count = g.Count() })
                .ToListAsync(cancellationToken);

            // Get failed count
            var failedCount = await context.FiscalDayWorkflows
                .Where(w => w.Status == FiscalDayWorkflowStatus.FailedOpen || w.Status == FiscalDayWorkflowStatus.FailedClose)
                .CountAsync(cancellationToken);

            // Get stuck count (max retries exceeded)
            var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
            // Stuck means RetryCount has reached the configured limit, whatever the status is, so
            // a workflow can count as both failed and stuck; with maxRetries 3, a row with
            // RetryCount 3 is stuck and one with 2 is not.
            var stuckCount = await context.FiscalDayWorkflows
                .Where(w => w.RetryCount >= maxRetries)
                .CountAsync(cancellationToken);

            // TotalCount sums the grouped counts, so it equals the row count seen by the first
            // query; the counts come from separate queries, so rows changing between them can make
            // the numbers differ slightly.
            return new WorkflowStatusSummary
            {
                WorkflowType = WorkflowType,
                StatusCounts = statusCounts.ToDictionary(x => x.Status, x => x.Count),
                TotalCount = statusCounts.Sum(x => x.Count),
                FailedCount = failedCount,
                StuckCount = stuckCount
            };
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so a database failure shows up to callers only as a
            // summary with empty counts.
            _logger.LogError(ex, "Error retrieving fiscal day workflow status summary");
            return new WorkflowStatusSummary
            {
                WorkflowType = WorkflowType
            };
        }
    }
}
