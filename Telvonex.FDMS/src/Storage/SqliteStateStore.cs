/*
 * SQLite-backed state store that builds and prepares its own FiscalDbContext before passing it to
 * RelationalStateStore with ownsContext set. It also overrides counter reservation so both receipt
 * counters advance inside a serializable transaction.
 */
using System.Data;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

internal sealed class SqliteStateStore : RelationalStateStore
{
    private readonly ILogger<SqliteStateStore> _logger;

    public SqliteStateStore(
        string storagePath,
        string fileName,
        ILogger<SqliteStateStore> logger)
        : base(CreateAndInitializeContext(storagePath, fileName, logger), logger, ownsContext: true)
    {
        _logger = logger;
    }

    private static FiscalDbContext CreateAndInitializeContext(string storagePath, string fileName, ILogger logger)
    {
        Directory.CreateDirectory(storagePath);

        var dbPath = Path.Combine(storagePath, fileName);
        var connectionString = $"Data Source={dbPath}";

        var optionsBuilder = new DbContextOptionsBuilder<FiscalDbContext>();
        optionsBuilder.UseSqlite(connectionString, sqliteOptions =>
        {
            sqliteOptions.CommandTimeout(30);
        });

        var context = new FiscalDbContext(optionsBuilder.Options);
        // Creates the full schema only when the database does not exist yet. It does not add
        // columns to existing tables, which is why the additive upgrade follows.
        context.Database.EnsureCreated();

        // The constructor can't await, so the additive column upgrade runs synchronously here.
        SchemaUpgrade.ApplyAdditiveColumns(context, null);

        var conn = context.Database.GetDbConnection();
        // The connection is opened here and left open. EF keeps using a connection it did not open
        // itself, so per-connection settings such as foreign_keys and busy_timeout stay in effect
        // for later queries.
        conn.Open();
        using var cmd = conn.CreateCommand();
        // busy_timeout waits up to 5000 ms on a locked database. A negative cache_size is in KiB,
        // so -2000 is about 2000 KiB.
        cmd.CommandText = """
                          PRAGMA journal_mode=WAL;
                          PRAGMA synchronous=NORMAL;
                          PRAGMA foreign_keys=ON;
                          PRAGMA busy_timeout=5000;
                          PRAGMA cache_size=-2000;
                          """;
        cmd.ExecuteNonQuery();

        logger.LogInformation("SQLite state store initialized at {DbPath}", dbPath);
        return context;
    }

    /// <summary>
    /// Increments both counters in one serializable transaction and returns the new values. For
    /// example, counter 41 and global number 1000 become 42 and 1001. A missing device throws, and
    /// the uncommitted transaction is disposed, so nothing is saved.
    /// </summary>
    protected override async Task<CounterReservation> ReserveNextCounterCoreAsync(int deviceId, CancellationToken cancellationToken)
    {
        await using var transaction = await DbContext.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);

        var state = await DbContext.DeviceStates.FindAsync(
            [deviceId], cancellationToken)
            ?? throw new InvalidOperationException($"Device {deviceId} not found.");

        // The hash is read before the increments and returned as it is. This method does not
        // change LastReceiptHash.
        var previousHash = state.LastReceiptHash;
        state.LastReceiptCounter++;
        state.LastReceiptGlobalNo++;

        await DbContext.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return new CounterReservation(state.LastReceiptCounter, state.LastReceiptGlobalNo, previousHash, state.CurrentFiscalDayNo);
    }
}
