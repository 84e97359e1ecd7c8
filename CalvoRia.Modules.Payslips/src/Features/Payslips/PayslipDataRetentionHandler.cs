using System.Globalization;
using CalvoRia.Modules.Payslips.Application;
using CalvoRia.Modules.Payslips.Configuration;
using CalvoRia.Modules.Payslips.Domain;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Features.Payslips;

/// <summary>
/// Second-level protection for payslip data: once a payslip is <c>Completed</c>,
/// its stored copy is cleared on a configured schedule, together with any plaintext
/// payslip data left behind from before at-rest encryption existed.
///
/// Reads ignore EF query filters so that soft-deleted payslips are cleared too.
/// </summary>
public class PayslipDataRetentionHandler(
    IPayslipDbContext dbContext,
    IPayslipDataStorage storage,
    IConfiguration configuration,
    TimeProvider timeProvider,
    ILogger<PayslipDataRetentionHandler> logger)
{
    public const string JobName = "PayslipDataPurge";

    /// <summary>Rows cleared per batch; each batch is its own save and transaction.</summary>
    public const int BatchSize = 200;

    /// <summary>
    /// Bounds how much work one run does so a large backlog cannot hog the database
    /// forever; later runs pick up where this one stopped.
    /// </summary>
    const int MaxBatchesPerRun = 500;

    /// <summary>Guard against a typo'd value like 30000 years in configuration.</summary>
    const int MaxRetentionDays = 365 * 100;

    /// <summary>
    /// Order matters: purge first, then encrypt, then scrub. The scrub then frees the pages left by
    /// both rewrites, and everything runs on one connection with secure_delete on.
    /// </summary>
    public async Task<ErrorOr<PayslipDataRetentionRun>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var retentionDays = ReadRetentionDays();
        if (retentionDays.IsError)
            return retentionDays.Errors;

        int days = retentionDays.Value;

        // Runs before the try block, so a failure to open leaves nothing for EndSecureWritesAsync
        // to close.
        await storage.BeginSecureWritesAsync(cancellationToken);
        try
        {
            var purged = await PurgeAsync(days, cancellationToken);
            // A failed purge returns before encryption and scrubbing, and the finally block still
            // closes the connection.
            if (purged.IsError)
                return purged.Errors;

            var encrypted = await storage.EncryptLegacyRowsAsync(cancellationToken);

            // Passing true forces the VACUUM even when the freelist is empty, because rewritten
            // rows may have left old bytes in pages that are being reused.
            var scrubbed = await storage.ScrubFreedSpaceAsync(purged.Value + encrypted > 0, cancellationToken);

            logger.LogInformation(
                "Payslip data retention ({Days} days): {Purged} cleared, {Encrypted} plaintext rows encrypted, file compacted: {Scrubbed}",
                days, purged.Value, encrypted, scrubbed);

            return new PayslipDataRetentionRun(days, purged.Value, encrypted);
        }
        finally
        {
            await storage.EndSecureWritesAsync();
        }
    }

    /// <summary>
    /// Reads the retention in days. A malformed value aborts the run instead of
    /// falling back: silently clearing data under an unintended window would be
    /// the worst possible failure mode from a configuration typo.
    /// </summary>
    ErrorOr<int> ReadRetentionDays()
    {
        var raw = configuration[PayslipsConfigurationKeys.DataRetentionDays];
        // A missing or blank setting uses the 30-day default; only a value that is present but bad
        // is an error.
        if (string.IsNullOrWhiteSpace(raw))
            return PayslipsConfigurationKeys.DefaultDataRetentionDays;

        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed >= 0
            && parsed <= MaxRetentionDays)
        {
            return parsed;
        }

        return Error.Validation(
            code: "PayslipDataRetention.InvalidRetention",
            description: $"Payslips:DataRetentionDays must be a whole number of days from 0 to {MaxRetentionDays}; " +
                         $"it is '{raw}'. No payslip data was cleared.");
    }

    async Task<ErrorOr<int>> PurgeAsync(int days, CancellationToken cancellationToken)
    {
        // Example: at a time of 10 days and days = 30, the cutoff is 20 days before the epoch.
        // With days = 0, every completed payslip attempted up to now is due.
        var cutoff = timeProvider.GetUtcNow().AddDays(-days).ToUnixTimeMilliseconds();
        var message = days == 0
            ? "Payslip data cleared once delivered (retention 0 days)"
            : $"Payslip data cleared after the {days}-day retention window";
        var purged = 0;

        for (var batch = 0; batch < MaxBatchesPerRun; batch++)
        {
            // Rows are ordered oldest first, and a cleared row leaves this filter once its payload
            // becomes null. Each query therefore returns fresh rows, and no cursor is needed.
            var due = await dbContext.PayslipWorkflows.IgnoreQueryFilters()
                .Where(w => w.Status == PayslipWorkflowStatus.Completed
                            && w.PayslipDataJson != null
                            && w.LastAttemptedAtTimestamp <= cutoff)
                .OrderBy(w => w.LastAttemptedAtTimestamp)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);

            if (due.Count == 0)
                return purged;

            foreach (var workflow in due)
            {
                // Cancellation is checked before each row, but rows cleared in memory are saved
                // only with the whole batch, so cancelling drops the unsaved part of the batch.
                cancellationToken.ThrowIfCancellationRequested();

                var cleared = workflow.PurgeData();
                // A domain refusal stops the whole run. Earlier batches stay committed, and the
                // current batch is left unsaved.
                if (cleared.IsError)
                    return cleared.Errors;

                // History rows record that the clearing job did this; they hold no payslip data.
                dbContext.PayslipWorkflowHistories.Add(new PayslipWorkflowHistory
                {
                    PayslipWorkflowId = workflow.Id,
                    Timestamp = timeProvider.GetUtcNow(),
                    JobName = JobName,
                    IsError = false,
                    Message = message,
                    OldStatus = PayslipWorkflowStatus.Completed,
                    NewStatus = PayslipWorkflowStatus.Completed
                });
            }

            // Batch plus history commit together so a crash cannot leave a row
            // claiming data was cleared while the data is still there.
            await dbContext.SaveChangesAsync(cancellationToken);
            purged += due.Count;
        }

        // Reached only after MaxBatchesPerRun full batches, at most 500 × 200 = 100,000 payslips
        // per run.
        logger.LogWarning("Payslip data retention stopped after {Count} payslips this run; the next run clears the rest", purged);

        return purged;
    }
}
