using CalvoRia.SharedKernel.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure;

/// <summary>
/// Background job that processes unprocessed outbox messages and dispatches domain events
/// </summary>
/// <typeparam name="TDbContext">The database context type</typeparam>
public class ProcessOutboxJob<TDbContext> where TDbContext : DbContext
{
    // The job is enqueued after every save that adds outbox rows and Hangfire runs it on several workers,
    // so runs of one context's job take turns here: two runs never fetch and dispatch the same pending rows.
    private static readonly SemaphoreSlim RunGate = new(1, 1);

    private readonly TDbContext _dbContext;
    private readonly ProcessOutboxHandler _handler;
    private readonly ILogger<ProcessOutboxJob<TDbContext>> _logger;

    public ProcessOutboxJob(
        TDbContext dbContext,
        ProcessOutboxHandler handler,
        ILogger<ProcessOutboxJob<TDbContext>> logger)
    {
        _dbContext = dbContext;
        _handler = handler;
        _logger = logger;
    }

    /// <summary>
    /// Executes the outbox processing job
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await RunGate.WaitAsync(cancellationToken);
        try
        {
            await ProcessPendingAsync(cancellationToken);
        }
        finally
        {
            RunGate.Release();
        }
    }

    private async Task ProcessPendingAsync(CancellationToken cancellationToken)
    {
        var dbContextName = typeof(TDbContext).Name;
        _logger.LogDebug("Starting outbox processing job for {DbContextName}", dbContextName);

        // Retrieve up to 20 unprocessed messages, oldest first
        var messages = await _dbContext
            .Set<OutboxMessage>()
            .Where(m => m.ProcessedOnUtcTimestamp == null)
            .OrderBy(m => m.OccurredOnUtcTimestamp)
            .Take(20)
            .ToListAsync(cancellationToken);

        // At most 20 pending rows are taken per run, oldest first, so a larger backlog drains
        // across several runs.
        if (!messages.Any())
        {
            _logger.LogDebug("No unprocessed outbox messages found in {DbContextName}", dbContextName);
            return;
        }

        // The handler only changes the tracked entities. Status, errors and retry counts reach the
        // database only through the single save after it, so stopping before that save leaves the
        // whole batch pending for the next run.
        _logger.LogInformation(
            "Processing {MessageCount} unprocessed outbox message(s) in {DbContextName}",
            messages.Count,
            dbContextName);

        // Process the messages
        await _handler.ProcessMessagesAsync(messages, cancellationToken);

        // Save changes to mark messages as processed
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The count is of messages fetched, including those that failed and are still pending.
        _logger.LogInformation(
            "Completed outbox processing job for {DbContextName}. Processed {MessageCount} message(s)",
            dbContextName,
            messages.Count);
    }
}
