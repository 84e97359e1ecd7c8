/*
 * Maps the module's three entities onto SQLite tables. Value converters store each DateTimeOffset
 * as a UTC DateTime and read it back with offset zero, the decimal total goes to double, and the
 * status is stored by name.
 */
using CalvoRia.Modules.EInvoicing.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalvoRia.Modules.EInvoicing.Infrastructure;

/// <summary>
/// The module's own SQLite store: counter documents, what was pushed, and sync state. The model
/// matches the InitialCreate migration: instants are kept as UTC DateTime TEXT, the total as REAL,
/// the status by name.
/// </summary>
public sealed class EInvoicingDbContext(DbContextOptions<EInvoicingDbContext> options) : DbContext(options)
{
    public DbSet<CounterTransaction> CounterTransactions => Set<CounterTransaction>();
    public DbSet<PushedRecord> PushedRecords => Set<PushedRecord>();
    public DbSet<SyncStateEntry> SyncState => Set<SyncStateEntry>();

    /// <summary>
    /// Writing drops the offset: 10:00+02:00 is stored as 08:00, and it reads back as 08:00+00:00,
    /// the same instant with a different offset.
    /// </summary>
    private static readonly ValueConverter<DateTimeOffset, DateTime> Utc = new(
        v => v.UtcDateTime,
        v => new DateTimeOffset(DateTime.SpecifyKind(v, DateTimeKind.Utc)));

    /// <summary>
    /// Works like Utc, except that null passes straight through in both directions for optional
    /// instants.
    /// </summary>
    private static readonly ValueConverter<DateTimeOffset?, DateTime?> UtcOrNull = new(
        v => v.HasValue ? v.Value.UtcDateTime : null,
        v => v.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(v.Value, DateTimeKind.Utc)) : null);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CounterTransaction>(b =>
        {
            b.ToTable("CounterTransactions");
            b.HasKey(t => t.Id);
            b.Property(t => t.Id).HasMaxLength(100);
            b.Property(t => t.DocumentNo).HasMaxLength(100);
            b.Property(t => t.Type).HasMaxLength(20);
            b.Property(t => t.AccountNo).HasMaxLength(50);
            b.Property(t => t.Currency).HasMaxLength(10);
            // Total is converted to double when written and back to decimal when read.
            b.Property(t => t.Total).HasConversion<double>();
            b.Property(t => t.FiscalisedAt).HasConversion(Utc);
            // Enum members are stored by name and capped at 20 characters, so a member name longer
            // than that does not fit the column.
            b.Property(t => t.Status).HasConversion<string>().HasMaxLength(20);
            b.Property(t => t.LastError).HasMaxLength(2000);
            b.Property(t => t.NextAttemptAtUtc).HasConversion(UtcOrNull);
            b.Property(t => t.ReportedStatus).HasMaxLength(20);
            b.Property(t => t.ReceivedAtUtc).HasConversion(Utc);
            b.Property(t => t.UpdatedAtUtc).HasConversion(Utc);
            // A second row with the same DocumentNo fails at SaveChanges, so each counter document
            // is stored once.
            b.HasIndex(t => t.DocumentNo).IsUnique();
            // NeedsReport and Status are indexed for queries that filter on them, such as the
            // per-status counts and the problem list in EInvoicingFeedStatus.
            b.HasIndex(t => t.NeedsReport);
            b.HasIndex(t => t.Status);
        });

        modelBuilder.Entity<PushedRecord>(b =>
        {
            b.ToTable("PushedRecords");
            // The composite key allows one row per (Kind, Key) pair; the same Key may repeat under
            // different kinds.
            b.HasKey(r => new { r.Kind, r.Key });
            b.Property(r => r.Kind).HasMaxLength(20);
            b.Property(r => r.Key).HasMaxLength(100);
            b.Property(r => r.Hash).HasMaxLength(64);
            b.Property(r => r.Detail).HasMaxLength(100);
            b.Property(r => r.PushedAtUtc).HasConversion(Utc);
        });

        modelBuilder.Entity<SyncStateEntry>(b =>
        {
            b.ToTable("SyncState");
            // Name is the key, so each sync-state name holds a single value of up to 4000
            // characters.
            b.HasKey(e => e.Name);
            b.Property(e => e.Name).HasMaxLength(100);
            b.Property(e => e.Value).HasMaxLength(4000);
            b.Property(e => e.UpdatedAtUtc).HasConversion(Utc);
        });
    }
}
