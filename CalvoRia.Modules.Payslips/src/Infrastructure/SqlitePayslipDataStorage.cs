using CalvoRia.Modules.Payslips.Application;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Infrastructure;

/// <summary>
/// SQLite storage for second-level payslip data protection. Purging a row must be
/// followed by a freelist scrub before the file no longer contains its bytes.
/// </summary>
public sealed class SqlitePayslipDataStorage(
    PayslipsDbContext dbContext,
    ILogger<SqlitePayslipDataStorage> logger) : IPayslipDataStorage
{
    /// <summary>
    /// These fields shadow the primary-constructor parameters of the same names.
    /// </summary>
    PayslipsDbContext dbContext = dbContext;
    ILogger<SqlitePayslipDataStorage> logger = logger;

    /// <summary>Rows rewritten per batch; each batch is its own save and transaction.</summary>
    const int BatchSize = 200;

    /// <summary>
    /// Bounds how much work one job run does so a large backlog cannot hog the
    /// database forever; the next scheduled run picks up where this one stopped.
    /// </summary>
    const int MaxBatchesPerRun = 500;

    /// <summary>
    /// <c>PRAGMA secure_delete</c> is per-connection and lost when the connection
    /// closes, so the connection is opened explicitly here to keep the setting alive
    /// for the whole run, across the rewrite and the VACUUM; <see cref="EndSecureWritesAsync"/>
    /// closes it again.
    /// </summary>
    public async Task BeginSecureWritesAsync(CancellationToken cancellationToken = default)
    {
        if (!dbContext.Database.IsSqlite())
            return;

        await dbContext.Database.OpenConnectionAsync(cancellationToken);
        await dbContext.Database.ExecuteSqlRawAsync("PRAGMA secure_delete = ON;", cancellationToken);
    }

    public async Task<int> EncryptLegacyRowsAsync(CancellationToken cancellationToken = default)
    {
        var encrypted = 0;
        // The keyset cursor starts at the empty string, and the ordering by Id starts after it.
        // Each batch resumes after the last id it saw, so rows that stay plaintext because of a
        // lost race are not re-read in the same run.
        var after = string.Empty;

        for (var batch = 0; batch < MaxBatchesPerRun; batch++)
        {
            // Raw SQL keys the scan on the serialized column itself; encrypted rows
            // start with the "dpapi1:" format marker.
            var ids = await dbContext.Database
                .SqlQuery<string>($"""
                    SELECT "Id" AS "Value" FROM "PayslipWorkflows"
                    WHERE "PayslipDataJson" IS NOT NULL
                      AND substr("PayslipDataJson", 1, {"dpapi1:".Length}) <> {"dpapi1:"}
                      AND "Id" > {after}
                    ORDER BY "Id"
                    LIMIT {BatchSize}
                    """)
                .ToListAsync(cancellationToken);

            // No plaintext rows remain after the cursor, so the scan is complete.
            if (ids.Count == 0)
                break;

            after = ids[^1];
            var keys = ids.Select(Guid.Parse).ToList();

            // Bypass query filters: a plaintext row may already be soft-deleted.
            var rows = await dbContext.PayslipWorkflows.IgnoreQueryFilters()
                .Where(w => keys.Contains(w.Id))
                .ToListAsync(cancellationToken);

            // Marks the payload column modified so it is written back through the encrypting converter.
            foreach (var row in rows)
                dbContext.Entry(row).Property(w => w.PayslipDataJson).IsModified = true;

            try
            {
                await dbContext.SaveChangesAsync(cancellationToken);
                encrypted += rows.Count;
            }
            catch (DbUpdateConcurrencyException)
            {
                // A normal job running alongside is rewriting rows right now; it stores
                // them encrypted, so a batch lost to that race reappears changed and is
                // retried on the next run.
                logger.LogWarning("Payslip data encryption skipped a batch of {Count} changed by another job; the next run retries it", rows.Count);
            }
            finally
            {
                // Clearing the tracker after every batch, including failed ones, keeps memory
                // bounded and keeps stale rows out of the next save.
                dbContext.ChangeTracker.Clear();
            }

            // A short batch means the scan reached the end, which saves one more empty query.
            if (ids.Count < BatchSize)
                break;
        }

        return encrypted;
    }

    /// <summary>
    /// VACUUM rebuilds the whole file from live pages, which is what actually removes
    /// freed payslip rows from the freelist — but it also rewrites the whole file, so
    /// it runs only when this run changed row data or the file has freed pages.
    /// </summary>
    public async Task<bool> ScrubFreedSpaceAsync(
        bool dataWasRewritten,
        CancellationToken cancellationToken = default)
    {
        if (!dbContext.Database.IsSqlite())
            return false;

        // With nothing rewritten and no free pages, VACUUM would rewrite the whole file for
        // nothing.
        if (!dataWasRewritten && await ScalarAsync("PRAGMA freelist_count;", cancellationToken) == 0)
            return false;

        // VACUUM cannot run inside a transaction, so this must not be wrapped in one.
        await dbContext.Database.ExecuteSqlRawAsync("VACUUM;", cancellationToken);

        // A TRUNCATE checkpoint writes the WAL back into the main file and truncates it.
        // If another connection is reading, it reports busy (first column non-zero); the
        // next run's checkpoint completes it, so this is a warning, not a failure.
        var checkpoint = await ScalarAsync("PRAGMA wal_checkpoint(TRUNCATE);", cancellationToken);
        // For example, a result row of (1, 10, 7) has a non-zero first column, which means the
        // checkpoint was busy.
        if (checkpoint != 0)
            logger.LogWarning("Payslip database checkpoint was partial: another connection was reading; the next checkpoint finishes it");

        return true;
    }

    public async Task EndSecureWritesAsync()
    {
        if (dbContext.Database.IsSqlite())
            await dbContext.Database.CloseConnectionAsync();
    }

    /// <summary>Reads the first column of the (possibly multi-column) first row.</summary>
    async Task<long> ScalarAsync(string sql, CancellationToken cancellationToken)
    {
        // The command uses the connection opened in BeginSecureWritesAsync, so it runs with
        // secure_delete enabled.
        await using var command = dbContext.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An empty result counts as 0.
        return await reader.ReadAsync(cancellationToken) ? reader.GetInt64(0) : 0;
    }
}
