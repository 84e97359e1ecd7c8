/*
 * SQLite implementation of IStorageProvider. It points EF at a database file under the storage
 * path with a 30-second command timeout, prepares that file in InitializeAsync, declares a
 * singleton lifetime, and can build a SqliteStateStore for the same file.
 */
using Telvonex.FDMS.Contracts.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

internal sealed class SqliteStorageProvider : IStorageProvider
{
    private readonly string _storagePath;
    private readonly string _fileName;

    public SqliteStorageProvider(string storagePath, string fileName)
    {
        _storagePath = storagePath;
        _fileName = fileName;
    }

    internal string StoragePath => _storagePath;
    internal string FileName => _fileName;

    /// <summary>
    /// Only records options; no file or directory is touched here. The directory is created in
    /// InitializeAsync, so that must run before the first connection opens.
    /// </summary>
    public void Configure(DbContextOptionsBuilder builder)
    {
        var dbPath = Path.Combine(_storagePath, _fileName);
        var connectionString = $"Data Source={dbPath}";

        builder.UseSqlite(connectionString, sqliteOptions =>
        {
            sqliteOptions.CommandTimeout(30);
        });
    }

    public async Task InitializeAsync(DbContext context, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_storagePath);

        await context.Database.EnsureCreatedAsync(ct);

        var connection = context.Database.GetDbConnection();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            PRAGMA foreign_keys=ON;
            PRAGMA busy_timeout=5000;
            PRAGMA cache_size=-2000;
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public ServiceLifetime Lifetime => ServiceLifetime.Singleton;

    /// <summary>
    /// The returned store opens its own context and connection to the same file rather than using
    /// one configured through Configure.
    /// </summary>
    internal SqliteStateStore CreateStateStore(ILogger<SqliteStateStore> logger)
    {
        return new SqliteStateStore(_storagePath, _fileName, logger);
    }
}
