/*
 * Reads statement workflow records for a monitoring dashboard: per-status counts for the current
 * UTC month, and the newest failures that carry an error message. Each method opens its own
 * context from the factory and disposes it when done, so no context is shared between calls. Any
 * exception is logged as a warning and replaced by zero counts or an empty list, so callers never
 * receive the error.
 */
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.WebApp.Services.Monitoring;

public class StatementDashboardService : IStatementDashboardService
{
    private readonly IDbContextFactory<StatementsDbContext> _dbContextFactory;
    private readonly ILogger<StatementDashboardService> _logger;

    public StatementDashboardService(
        IDbContextFactory<StatementsDbContext> dbContextFactory, 
        ILogger<StatementDashboardService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    public async Task<StatementPeriodStats> GetCurrentPeriodStatsAsync(CancellationToken ct = default)
    {
        // Read once so the query filter, the returned stats and the log message all name the same
        // period, even if the month rolls over mid-call.
        var now = DateTime.UtcNow;
        var year = now.Year;
        var month = now.Month;

        try
        {
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);
            
            // Grouping and counting run in the database, so only one row per status comes back.
            var query = dbContext.StatementWorkflows
                .Where(w => w.PeriodYear == year && w.PeriodMonth == month)
                .GroupBy(w => w.Status)
                .Select(g => new { Status = g.Key, Count = g.Count() });

            var stats = await query.ToListAsync(ct);

            // Summing the matching groups yields 0 when a status has no rows.
            var notStarted = stats.Where(s => s.Status == StatementWorkflowStatus.PendingGeneration).Sum(s => s.Count);
            // Failed generation and failed distribution together make up the failed count.
            var failed = stats.Where(s => s.Status == StatementWorkflowStatus.Failed_Generation || s.Status == StatementWorkflowStatus.Failed_Distribution).Sum(s => s.Count);
            var generated = stats.Where(s => s.Status == StatementWorkflowStatus.Generated).Sum(s => s.Count);
            // Counts every status, so the total can exceed the sum of the three categories above.
            var total = stats.Sum(s => s.Count);

            return new StatementPeriodStats(year, month, total, notStarted, failed, generated);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load statement period stats for {Year}-{Month}", year, month);
            return new StatementPeriodStats(year, month, 0, 0, 0, 0);
        }
    }

    public async Task<List<StatementFailureInfo>> GetRecentFailuresAsync(int count = 5, CancellationToken ct = default)
    {
        try
        {
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);
            
            // Keeps failed rows that have a message, newest attempt first, takes up to count of
            // them and fetches only four columns.
            var failures = await dbContext.StatementWorkflows
                .Where(w => w.Status == StatementWorkflowStatus.Failed_Generation || w.Status == StatementWorkflowStatus.Failed_Distribution)
                .Where(w => w.LastErrorMessage != null)
                .OrderByDescending(w => w.LastAttemptedAtTimestamp)
                .Take(count)
                .Select(w => new 
                { 
                    w.Id, 
                    w.AccountNumber, 
                    w.LastErrorMessage, 
                    w.LastAttemptedAtTimestamp 
                })
                .ToListAsync(ct);

            // The timestamp is stored as Unix milliseconds and converted after loading; for
            // example, 1000 becomes one second after the Unix epoch.
            return failures.Select(w => new StatementFailureInfo(
                w.Id, 
                w.AccountNumber, 
                w.LastErrorMessage, 
                DateTimeOffset.FromUnixTimeMilliseconds(w.LastAttemptedAtTimestamp)
            )).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load recent statement failures");
            return new List<StatementFailureInfo>();
        }
    }
}
