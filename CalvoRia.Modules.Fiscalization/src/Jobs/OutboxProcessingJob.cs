using Telvonex.FDMS.Contracts;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Jobs;

/// <summary>
/// Hangfire job that processes pending fiscalization outbox items.
/// Runs every minute via the registered recurring job.
/// </summary>
/// <remarks>
/// Processes all pending items in the outbox, submitting them to FDMS.
/// Uses the SDK's built-in outbox processor.
/// </remarks>
public class OutboxProcessingJob
{
    private readonly IFdmsSdk _sdk;
    private readonly ILogger<OutboxProcessingJob> _logger;

    public OutboxProcessingJob(
        IFdmsSdk sdk,
        ILogger<OutboxProcessingJob> logger)
    {
        _sdk = sdk;
        _logger = logger;
    }

    /// <summary>
    /// Process all pending outbox items by attempting FDMS submission.
    /// Called by Hangfire every minute.
    /// </summary>
    public async Task ProcessAsync(CancellationToken cancellationToken)
    {
        // If no outbox processor is available, the job returns quietly instead of failing every
        // minute.
        if (_sdk.Outbox == null)
        {
            _logger.LogDebug("Outbox processor not available, skipping");
            return;
        }

        var result = await _sdk.Outbox.ProcessAllAsync(cancellationToken);

        // Successful runs that processed nothing are not logged. That keeps the once-a-minute job
        // from flooding the log.
        if (result.IsSuccess && result.Value.Processed > 0)
        {
            _logger.LogInformation(
                "Outbox processing completed: {Processed} processed, {Succeeded} succeeded, {Failed} failed",
                result.Value.Processed, result.Value.Succeeded, result.Value.Failed);
        }
        else if (result.IsFailure)
        {
            _logger.LogWarning(
                "Outbox processing failed: {Errors}",
                string.Join("; ", result.Errors.Select(e => e.Message)));

            // Throwing marks the Hangfire job as failed, so the failure shows up on the dashboard.
            // The next minute's run will try the pending items again.
            throw new InvalidOperationException(
                $"Outbox processing failed: {string.Join("; ", result.Errors.Select(e => e.Message))}");
        }
    }
}
