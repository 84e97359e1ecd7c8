/*
 * Loads finished payment workflows in two passes over one context: it stamps undeleted Completed
 * or Reversed rows untouched since the soft cutoff as deleted, then removes rows deleted before
 * the purge cutoff. One SaveChangesAsync at the end commits both passes together, so a failure
 * before or during it saves neither.
 */
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>
/// Archives finished payment workflows: completed and reversed ones last touched more than
/// <c>PaymentRetention:SoftDeleteMonths</c> (default 6) ago are soft-deleted; soft-deleted ones older than
/// <c>PaymentRetention:HardPurgeMonths</c> (default 12) in all are removed with their history.
/// </summary>
public class PaymentArchivalJob(IPaymentDbContext dbContext, IConfiguration configuration, ILogger<PaymentArchivalJob> logger)
{
    /// <summary>
    /// Recorded in DeletedBy on each row this job soft-deletes.
    /// </summary>
    private static readonly Guid SystemUserId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Hangfire takes a lock for this job, and a second run waits up to 600 seconds for it.
    /// </summary>
    [JobDisplayName("Payment Workflow Archival")]
    [Queue("background")]
    [DisableConcurrentExecution(600)]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var softDeleteMonths = configuration.GetValue("PaymentRetention:SoftDeleteMonths", 6);
        var hardPurgeMonths = configuration.GetValue("PaymentRetention:HardPurgeMonths", 12);
        var now = DateTimeOffset.UtcNow;

        var softCutoff = now.AddMonths(-softDeleteMonths).ToUnixTimeMilliseconds();
        var finished = await dbContext.PaymentWorkflows
            .Where(w => w.DeletedTimestamp == null
                        && (w.Status == PaymentWorkflowStatus.Completed || w.Status == PaymentWorkflowStatus.Reversed)
                        && w.LastModifiedTimestamp < softCutoff)
            .ToListAsync(cancellationToken);
        foreach (var workflow in finished)
        {
            // All rows from one run get the same Unix-millisecond stamp, taken once from now.
            workflow.DeletedTimestamp = now.ToUnixTimeMilliseconds();
            workflow.DeletedBy = SystemUserId;
        }

        // The purge window is counted from the deletion stamp, so it is the difference of the two
        // settings: the defaults 12 − 6 give 6 months after deletion. Rows stamped above are not
        // saved yet, so this database query cannot return them.
        var purgeCutoff = now.AddMonths(-(hardPurgeMonths - softDeleteMonths)).ToUnixTimeMilliseconds();
        var expired = await dbContext.PaymentWorkflows
            .Where(w => w.DeletedTimestamp != null && w.DeletedTimestamp < purgeCutoff)
            .ToListAsync(cancellationToken);
        dbContext.PaymentWorkflows.RemoveRange(expired);

        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Payment archival: {Archived} workflows soft-deleted, {Purged} purged", finished.Count, expired.Count);
    }
}
