/*
 * Brings existing databases up to the current entity shape by issuing one ALTER TABLE … ADD per
 * column in a fixed list. BuildStatements reads the context's provider name to choose the ADD
 * keyword and each column's type, then turns every (table, column, definition) entry into SQL. The
 * sync and async appliers run the statements in list order, each on its own: success is logged at
 * information level, and any exception is logged at debug level and skipped, so one failure never
 * stops the rest. Tables must already exist, so callers run this after EnsureCreated.
 */
using Telvonex.FDMS.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

/// <summary>
/// Idempotent additive column migrations applied on top of <c>EnsureCreatedAsync()</c>.
/// EF Core only creates missing tables, not missing columns on existing tables, so
/// when a new property is added to a long-lived entity the next SDK upgrade needs a
/// hand-written <c>ALTER TABLE … ADD COLUMN</c>. Each statement runs in its own
/// try/catch because the database rejects the statement once the column is present.
/// </summary>
internal static class SchemaUpgrade
{
    /// <summary>
    /// Synchronous form for callers that cannot await, such as a constructor. With a null logger,
    /// nothing is reported either way.
    /// </summary>
    public static void ApplyAdditiveColumns(FiscalDbContext dbContext, ILogger? logger = null)
    {
        foreach (var statement in BuildStatements(dbContext))
        {
            try
            {
                dbContext.Database.ExecuteSqlRaw(statement);
                logger?.LogInformation("Applied schema upgrade: {Statement}", statement);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Schema upgrade not applied (already present?): {Statement}", statement);
            }
        }
    }

    /// <summary>
    /// Same loop as ApplyAdditiveColumns, but the cancellation token is passed to each
    /// ExecuteSqlRawAsync call.
    /// </summary>
    public static async Task ApplyAdditiveColumnsAsync(
        FiscalDbContext dbContext,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        foreach (var statement in BuildStatements(dbContext))
        {
            try
            {
                await dbContext.Database.ExecuteSqlRawAsync(statement, cancellationToken);
                logger?.LogInformation("Applied schema upgrade: {Statement}", statement);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Schema upgrade not applied (already present?): {Statement}", statement);
            }
        }
    }

    /// <summary>
    /// Builds SQL for SQL Server, PostgreSQL or SQLite. Any other provider name, or a null one,
    /// falls through to SQLite syntax and types.
    /// </summary>
    private static IEnumerable<string> BuildStatements(FiscalDbContext dbContext)
    {
        // Provider-aware SQL generation covering SQLite, SQL Server and PostgreSQL.
        var providerName = dbContext.Database.ProviderName ?? string.Empty;
        // Matched by substring on the provider assembly name. For example,
        // "Microsoft.EntityFrameworkCore.SqlServer" sets sqlServer, and
        // "Npgsql.EntityFrameworkCore.PostgreSQL" sets postgres.
        var sqlServer = providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase);
        var postgres = providerName.Contains("Npgsql", StringComparison.OrdinalIgnoreCase)
                       || providerName.Contains("PostgreSQL", StringComparison.OrdinalIgnoreCase);

        // SQL Server uses `ADD` (no COLUMN keyword); SQLite and PostgreSQL use
        // `ADD COLUMN`.
        var addKeyword = sqlServer ? "ADD" : "ADD COLUMN";

        // Non-null columns carry a default so rows already in the table get a value when the
        // column is added. SQLite has no boolean type, so the flag is stored as an integer 0/1.
        string BoolType() => sqlServer
            ? "bit NOT NULL DEFAULT 0"
            : (postgres ? "boolean NOT NULL DEFAULT false" : "INTEGER NOT NULL DEFAULT 0");

        string NullableIntType() => sqlServer
            ? "int NULL"
            : (postgres ? "integer" : "INTEGER");

        string IntNotNullDefaultZero() => sqlServer
            ? "int NOT NULL DEFAULT 0"
            : (postgres ? "integer NOT NULL DEFAULT 0" : "INTEGER NOT NULL DEFAULT 0");

        // The length applies only on SQL Server. PostgreSQL and SQLite get unbounded text.
        string NullableStringType(int sqlServerLength) => sqlServer
            ? $"nvarchar({sqlServerLength}) NULL"
            : (postgres ? "text" : "TEXT");

        // SQLite has no native timestamp type, so these columns are declared TEXT there.
        string NullableTimestampType() => sqlServer
            ? "datetime2 NULL"
            : (postgres ? "timestamp with time zone" : "TEXT");

        // Example: on SQL Server, ("DeviceStates", "VatNumber", …) becomes ALTER TABLE
        // "DeviceStates" ADD "VatNumber" nvarchar(64) NULL. On SQLite it is ADD COLUMN "VatNumber"
        // TEXT. Select is lazy, so the strings are produced while the caller iterates. A new
        // column is added by appending a tuple here.
        return new (string Table, string Column, string Definition)[]
        {
            ("OfflineReceipts", "IsSigned", BoolType()),
            ("OfflineReceipts", "ReservedCounter", NullableIntType()),
            ("OfflineReceipts", "ReservedGlobalNo", NullableIntType()),
            ("OfflineReceipts", "FiscalDayNo", NullableIntType()),
            ("OfflineReceipts", "IsPermanentFailure", BoolType()),
            ("FiscalDayReceiptSummaries", "ReceiptGlobalNo", IntNotNullDefaultZero()),
            ("DeviceStates", "FiscalDayStatus", NullableStringType(64)),
            ("DeviceStates", "LastSubmittedReceiptDate", NullableTimestampType()),
            ("DeviceStates", "VatNumber", NullableStringType(64)),
            ("DeviceStates", "TaxpayerName", NullableStringType(256)),
            ("DeviceStates", "TaxpayerTin", NullableStringType(64)),
            ("DeviceStates", "DeviceSerialNo", NullableStringType(64)),
            ("DeviceStates", "BranchName", NullableStringType(256)),
            ("DeviceStates", "BranchAddress", NullableStringType(256)),
            ("DeviceStates", "BranchPhone", NullableStringType(64)),
            ("DeviceStates", "BranchEmail", NullableStringType(256)),
            ("DeviceStates", "DayEndNotificationHrs", NullableIntType()),
            ("DeviceStates", "ConfigRefreshedAt", NullableTimestampType()),
            ("ApplicableTaxes", "PosTaxCode", NullableStringType(64)),
        }.Select(c => $"ALTER TABLE \"{c.Table}\" {addKeyword} \"{c.Column}\" {c.Definition}");
    }
}
