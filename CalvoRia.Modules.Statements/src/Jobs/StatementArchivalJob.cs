/*
 * Runs a two-pass retention sweep over statement workflows as a Hangfire job. ExecuteAsync reads
 * both retention periods from configuration, falling back to 6 and 12 months, and runs the
 * soft-delete pass before the purge pass. The first pass stamps finished or failed workflows whose
 * statement period is old enough. The second pass removes workflows whose stamp is old enough,
 * together with their history and distribution rows, and each pass saves its own changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Statements.Application;
using CalvoRia.Modules.Statements.Domain;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Jobs;

/// <summary>
/// Two-tier statement archival job.
/// 1. Soft-delete workflows older than SoftDeleteMonths (marks DeletedTimestamp).
/// 2. Hard-purge soft-deleted workflows past HardPurgeMonths threshold.
/// </summary>
public class StatementArchivalJob
{
    private readonly IStatementDbContext _dbContext;
    private readonly IConfiguration _configuration;
    private readonly ILogger<StatementArchivalJob> _logger;

    public StatementArchivalJob(
        IStatementDbContext dbContext,
        IConfiguration configuration,
        ILogger<StatementArchivalJob> logger)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Hangfire runs this on the background queue and takes a lock per method, waiting up to 600
    /// seconds for it, so overlapping triggers do not run the passes side by side.
    /// </summary>
    [JobDisplayName("Statement Workflow Archival")]
    [Queue("background")]
    [DisableConcurrentExecution(600)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var softDeleteMonths = _configuration.GetValue("StatementRetention:SoftDeleteMonths", 6);
        var hardPurgeMonths = _configuration.GetValue("StatementRetention:HardPurgeMonths", 12);

        _logger.LogInformation(
            "Starting statement workflow archival. SoftDelete: {Soft} months, HardPurge: {Hard} months",
            softDeleteMonths, hardPurgeMonths);

        await SoftDeleteEligibleWorkflowsAsync(softDeleteMonths, cancellationToken);
        await HardPurgeSoftDeletedWorkflowsAsync(softDeleteMonths, hardPurgeMonths, cancellationToken);
    }

    private async Task SoftDeleteEligibleWorkflowsAsync(int softDeleteMonths, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Eligibility goes by statement period, and only the year and month of the cutoff are
        // kept. With 6 months and now in March of year Y, the cutoff is September of Y-1, so
        // periods up to August of Y-1 qualify and September does not.
        var cutoff = now.AddMonths(-softDeleteMonths);
        var cutoffYear = cutoff.Year;
        var cutoffMonth = cutoff.Month;

        // The explicit null check skips rows that are already soft-deleted, so a rerun does not
        // restamp them. Workflows in any status other than the four listed are left alone.
        var workflows = await _dbContext.StatementWorkflows
            .IgnoreQueryFilters()
            .Where(w => w.DeletedTimestamp == null)
            .Where(w => w.Status == StatementWorkflowStatus.Completed ||
                        w.Status == StatementWorkflowStatus.PartiallyCompleted ||
                        w.Status == StatementWorkflowStatus.Failed_Distribution ||
                        w.Status == StatementWorkflowStatus.Failed_Generation)
            .Where(w => w.PeriodYear < cutoffYear ||
                        (w.PeriodYear == cutoffYear && w.PeriodMonth < cutoffMonth))
            .ToListAsync(cancellationToken);

        if (workflows.Count == 0)
        {
            _logger.LogInformation("No statement workflows eligible for soft-deletion");
            return;
        }

        // Every row marked in one run gets the same millisecond value, taken from the same clock
        // read as the cutoff.
        var deletedTimestamp = now.ToUnixTimeMilliseconds();
        foreach (var workflow in workflows)
        {
            workflow.DeletedTimestamp = deletedTimestamp;
            workflow.DeletedBy = SystemUserId;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Soft-deleted {Count} statement workflows with periods older than {Year}-{Month:D2}",
            workflows.Count, cutoffYear, cutoffMonth);
    }

    private async Task HardPurgeSoftDeletedWorkflowsAsync(
        int softDeleteMonths, int hardPurgeMonths, CancellationToken cancellationToken)
    {
        // The purge age counts from the soft-delete stamp, so only the months beyond
        // SoftDeleteMonths are waited. With 12 and 6, rows go once their stamp is over 6 months
        // old. If the two settings are equal, the cutoff is now, so rows stamped earlier in this
        // same run already qualify.
        var additionalMonths = hardPurgeMonths - softDeleteMonths;
        var purgeCutoff = DateTimeOffset.UtcNow.AddMonths(-additionalMonths);
        var purgeCutoffMs = purgeCutoff.ToUnixTimeMilliseconds();

        var workflowsToPurge = await _dbContext.StatementWorkflows
            .IgnoreQueryFilters()
            .Where(w => w.DeletedTimestamp != null && w.DeletedTimestamp < purgeCutoffMs)
            .ToListAsync(cancellationToken);

        if (workflowsToPurge.Count == 0)
        {
            _logger.LogInformation("No soft-deleted statement workflows eligible for hard purge");
            return;
        }

        // All rows go in one SaveChanges call; the children that reference a workflow under
        // Restrict (history, distributions) are removed with it.
        var purgeIds = workflowsToPurge.Select(w => w.Id).ToList();
        // RemoveRange enumerates the filtered query and loads the matching children into the
        // change tracker. Contains over the in-memory id list becomes an IN condition.
        _dbContext.StatementWorkflowHistories.RemoveRange(_dbContext.StatementWorkflowHistories.IgnoreQueryFilters().Where(h => purgeIds.Contains(h.StatementWorkflowId)));
        _dbContext.StatementDistributions.RemoveRange(_dbContext.StatementDistributions.IgnoreQueryFilters().Where(d => purgeIds.Contains(d.StatementWorkflowId)));
        _dbContext.StatementWorkflows.RemoveRange(workflowsToPurge);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Hard-purged {Count} soft-deleted statement workflows with deletion timestamp before {Cutoff}",
            workflowsToPurge.Count, purgeCutoff);
    }

    private static readonly Guid SystemUserId = new("00000000-0000-0000-0000-000000000001");
}
