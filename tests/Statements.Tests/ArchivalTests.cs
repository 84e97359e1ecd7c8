/*
 * Runs StatementArchivalJob twice over two finished workflows, one from eight months ago and one
 * from the current month. The first run soft-deletes only the old one by setting DeletedTimestamp,
 * which the default query filter then hides. After DeletedTimestamp is backdated seven months, the
 * second run purges the old workflow along with its history and distribution rows and leaves the
 * recent one whole.
 */
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.Modules.Statements.Jobs;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Statements.Tests;

public sealed class ArchivalTests
{
    [Fact]
    public async Task Archival_soft_deletes_old_finished_workflows_then_purges_them_with_their_history_and_distributions()
    {
        await using var env = await StEnv.StartAsync();
        var old = DateTime.UtcNow.AddMonths(-8);
        var (oldId, recentId) = await env.Db<StatementsDbContext, (Guid, Guid)>(async db =>
        {
            // Marking a workflow generated and then failed gives it a finished status. Each
            // workflow also gets one history row and one distribution row, so the purge has
            // children to remove.
            StatementWorkflow Finished(int y, int m, string account)
            {
                var w = StatementWorkflow.Create(y, m, account, 1, "USD").Value;
                w.MarkGenerated("{}");
                w.MarkFailed(StatementWorkflowStatus.Failed_Generation, "x");
                db.StatementWorkflows.Add(w);
                db.StatementWorkflowHistories.Add(new StatementWorkflowHistory { StatementWorkflowId = w.Id, JobName = "t", Message = "t", NewStatus = w.Status, Timestamp = DateTimeOffset.UtcNow });
                db.StatementDistributions.Add(new StatementDistribution { StatementWorkflowId = w.Id, Channel = DistributionChannel.Soltevik, Status = DistributionStatus.Failed });
                return w;
            }
            var (a, b) = (Finished(old.Year, old.Month, "1001"), Finished(DateTime.UtcNow.Year, DateTime.UtcNow.Month, "1002"));
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });

        await env.RunAsync<StatementArchivalJob>(j => j.ExecuteAsync());
        // IgnoreQueryFilters is needed to see soft-deleted rows. The plain query below shows that
        // the filter hides them.
        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.IgnoreQueryFilters().ToListAsync());
        Assert.Equal(2, rows.Count);
        Assert.NotNull(rows.Single(r => r.Id == oldId).DeletedTimestamp);
        Assert.Null(rows.Single(r => r.Id == recentId).DeletedTimestamp);
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflows.Select(w => w.Id).ToListAsync()));

        // Seven months on, the soft-deleted row is past the 12-month purge window.
        var past = DateTimeOffset.UtcNow.AddMonths(-7).ToUnixTimeMilliseconds();
        // DeletedTimestamp holds Unix milliseconds. ExecuteUpdateAsync writes the value directly
        // in the database, without loading the entity.
        await env.Db<StatementsDbContext, int>(db => db.StatementWorkflows.IgnoreQueryFilters().Where(w => w.Id == oldId)
            .ExecuteUpdateAsync(s => s.SetProperty(w => w.DeletedTimestamp, past)));
        await env.RunAsync<StatementArchivalJob>(j => j.ExecuteAsync());

        // After the purge the old row is gone even with filters ignored, and so are its history
        // and distribution rows.
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflows.IgnoreQueryFilters().Select(w => w.Id).ToListAsync()));
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflowHistories.IgnoreQueryFilters().Select(h => h.StatementWorkflowId).ToListAsync()));
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementDistributions.IgnoreQueryFilters().Select(d => d.StatementWorkflowId).ToListAsync()));
    }
}
