using Telvonex.FDMS.Contracts.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Telvonex.FDMS.Data;

/// <summary>
/// EF Core DbContext for the FDMS SDK
/// </summary>
public class FiscalDbContext : DbContext
{
	public FiscalDbContext(DbContextOptions<FiscalDbContext> options)
		: base(options)
	{
	}

	/// <summary>
	/// Device state entities
	/// </summary>
	public DbSet<DeviceState> DeviceStates { get; set; } = null!;

	/// <summary>
	/// Offline receipt queue entities
	/// </summary>
	public DbSet<OfflineReceipt> OfflineReceipts { get; set; } = null!;

	/// <summary>
	/// Per-device cached tax-rate schedule, stored alongside DeviceState.
	/// </summary>
	public DbSet<ApplicableTax> ApplicableTaxes { get; set; } = null!;

	/// <summary>
	/// Per-day receipt tax summary rows.
	/// </summary>
	public DbSet<FiscalDayReceiptSummary> FiscalDayReceiptSummaries { get; set; } = null!;

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// The base call runs first so the entity configuration below layers on top of whatever the
		// base model sets up.
		base.OnModelCreating(modelBuilder);

		// Configure DeviceState
		modelBuilder.Entity<DeviceState>(entity =>
		{
			entity.HasKey(e => e.DeviceId);
			// The device id is supplied by the caller, so the database must never generate it;
			// inserting a record with a duplicate id fails on the key.
			entity.Property(e => e.DeviceId).ValueGeneratedNever();

			// Cached tax rates are stored on a sibling table keyed by DeviceId.
			// Cascade delete removes cached rules when the device record is deleted.
			entity.HasMany(e => e.ApplicableTaxes)
				.WithOne(t => t.Device)
				.HasForeignKey(t => t.DeviceId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		// Configure OfflineReceipt
		modelBuilder.Entity<OfflineReceipt>(entity =>
		{
			entity.HasKey(e => e.Id);
			// The queue is scanned by status and next retry time together, so this pair is indexed
			// in that order.
			entity.HasIndex(e => new { e.Status, e.NextRetryAt });
			entity.HasIndex(e => e.DeviceId);
		});

		// Configure FiscalDayReceiptSummary
		modelBuilder.Entity<FiscalDayReceiptSummary>(entity =>
		{
			entity.HasKey(e => e.Id);

			// Composite index over (DeviceId, FiscalDayNo).
			entity.HasIndex(e => new { e.DeviceId, e.FiscalDayNo });

			// Decimal precision is set explicitly. Tax/sales amounts are 18.2; tax percent is 5.2.
			entity.Property(e => e.Currency).HasMaxLength(3).IsRequired();
			// Entry type is stored as text of at most ten characters and cannot be null.
			entity.Property(e => e.EntryType).HasMaxLength(10).IsRequired();
			entity.Property(e => e.TaxPercent).HasPrecision(5, 2);
			entity.Property(e => e.TaxAmount).HasPrecision(18, 2);
			entity.Property(e => e.SalesAmountWithTax).HasPrecision(18, 2);
			entity.Property(e => e.PaymentAmount).HasPrecision(18, 2);
		});

		// Configure ApplicableTax
		modelBuilder.Entity<ApplicableTax>(entity =>
		{
			entity.HasKey(e => e.Id);

			// Composite unique index — one cached rule per (device, taxId).
			entity.HasIndex(e => new { e.DeviceId, e.TaxId }).IsUnique();

			entity.Property(e => e.TaxPercent).HasPrecision(5, 2);
			entity.Property(e => e.TaxName).HasMaxLength(100).IsRequired();
		});

		// Ensure all DateTime properties are stored as timestamp without time zone
		// This is critical for Npgsql which defaults to timestamp with time zone and enforces UTC
		if (Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
		{
			// The provider check runs at model build time, so SQLite and SQL Server keep their
			// default DateTime mapping.
			foreach (var property in modelBuilder.Model.GetEntityTypes()
				.SelectMany(t => t.GetProperties())
				.Where(p => p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?)))
			{
				// Values keep whatever kind they had in memory; no UTC conversion is applied by
				// this column type.
				property.SetColumnType("timestamp without time zone");
			}
		}
	}
}
