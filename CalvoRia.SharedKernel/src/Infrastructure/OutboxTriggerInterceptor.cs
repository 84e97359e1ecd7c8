using CalvoRia.SharedKernel.Events;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace CalvoRia.SharedKernel.Infrastructure;

public sealed class OutboxTriggerInterceptor<TDbContext>(
    IBackgroundJobClient backgroundJobClient,
    IConfiguration configuration,
    ILogger<OutboxTriggerInterceptor<TDbContext>> logger) : SaveChangesInterceptor
    where TDbContext : DbContext
{
    private static readonly string FlagKey = "WorkflowJobs:UseEventDrivenOutbox";

    // Per-DbContext-instance flag set by SavingChangesAsync when OutboxMessages were added,
    // consumed by SavedChangesAsync. Keyed by ContextId (unique per DbContext construction and lease).
    // The interceptor instances are singleton, but state is scoped per DbContext construction.
    // This correctly handles the ProcessOutboxJob pattern where different handler DbContexts
    // save concurrently.
    private static readonly ConcurrentDictionary<DbContextId, bool> ContextHasOutboxAdditions = new();

    /// <summary>
    /// Only the async hooks are overridden. A synchronous SaveChanges never records additions and
    /// never enqueues the job.
    /// </summary>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            // Only Added entries count. Saves that merely modify or delete existing outbox rows do
            // not trigger a job.
            var hasOutboxAdditions = eventData.Context.ChangeTracker.Entries<OutboxMessage>()
                .Any(e => e.State == EntityState.Added);

            // Record per-DbContext-instance whether THIS SaveChanges is adding outbox rows.
            // Concurrent saves on different DbContexts each get their own key, so a
            // read-phase save on DbContext A cannot clobber a write-phase save on DbContext
            // B before B's SavedChangesAsync fires.
            if (hasOutboxAdditions)
                ContextHasOutboxAdditions[eventData.Context.ContextId] = true;
        }

        // The flag is set before the save runs, so SavedChangesAsync or one of the failure hooks
        // must clear it.
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        // With no context there is no ContextId to look up, so the save passes through untouched.
        if (eventData.Context is null)
            return await base.SavedChangesAsync(eventData, result, cancellationToken);

        // Skip the pump trigger for saves on DbContexts that didn't add outbox additions.
        if (!ContextHasOutboxAdditions.TryRemove(eventData.Context.ContextId, out _))
            return await base.SavedChangesAsync(eventData, result, cancellationToken);

        // The entry has already been removed above, so the dictionary is cleared even when the
        // flag is off. A missing setting counts as enabled.
        if (!configuration.GetValue<bool>(FlagKey, defaultValue: true))
            return await base.SavedChangesAsync(eventData, result, cancellationToken);

        
        try
        {
            // This runs after the save has completed, so the new rows are already persisted when
            // the job is queued. Hangfire supplies its own token in place of the CancellationToken
            // argument at run time.
            backgroundJobClient.Enqueue<ProcessOutboxJob<TDbContext>>(j => j.ExecuteAsync(CancellationToken.None));
            logger.LogDebug("Enqueued ProcessOutboxJob<{DbContext}> after save", typeof(TDbContext).Name);
        }
        catch (Exception ex)
        {
            // The save has already succeeded, so an enqueue failure is logged rather than thrown.
            // Throwing would report failure for persisted data.
            logger.LogWarning(ex,
                "Failed to enqueue ProcessOutboxJob<{DbContext}> after save; cron will recover",
                typeof(TDbContext).Name);
        }

        return await base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// Clearing the entry here stops a failed save from leaving a stale true. That stale entry
    /// would otherwise enqueue the job on the context's next save, even one without outbox
    /// additions.
    /// </summary>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        if (eventData.Context is not null)
            ContextHasOutboxAdditions.TryRemove(eventData.Context.ContextId, out _);

        base.SaveChangesFailed(eventData);
    }

    /// <summary>
    /// This is the async counterpart and needs the same cleanup, since either failure hook may fire
    /// depending on how SaveChanges was called.
    /// </summary>
    public override Task SaveChangesFailedAsync(
        DbContextErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
            ContextHasOutboxAdditions.TryRemove(eventData.Context.ContextId, out _);

        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }


}
