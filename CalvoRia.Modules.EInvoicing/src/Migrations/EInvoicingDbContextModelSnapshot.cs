/*
 * Describes the EF Core model for the e-invoicing database as three tables: counter transactions,
 * pushed records and sync state entries. EF Core compares the current model with this snapshot to
 * work out the next migration, so it has to match the entity configuration. Column types are
 * SQLite storage classes: DateTime values are stored as TEXT, bools as INTEGER and the transaction
 * total as REAL.
 */
using CalvoRia.Modules.EInvoicing.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace CalvoRia.Modules.EInvoicing.Migrations;

[DbContext(typeof(EInvoicingDbContext))]
internal class EInvoicingDbContextModelSnapshot : ModelSnapshot
{
	protected override void BuildModel(ModelBuilder modelBuilder)
	{
		modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

		// Keyed by the string Id, with DocumentNo unique, so each document maps to at most one
		// row. AccountNo, LastError, NextAttemptAtUtc and ReportedStatus are the only optional
		// columns.
		modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.CounterTransaction", b =>
		{
			b.Property<string>("Id")
				.HasMaxLength(100)
				.HasColumnType("TEXT");

			b.Property<string>("AccountNo")
				.HasMaxLength(50)
				.HasColumnType("TEXT");

			b.Property<int>("Attempts")
				.HasColumnType("INTEGER");

			b.Property<string>("Currency")
				.IsRequired()
				.HasMaxLength(10)
				.HasColumnType("TEXT");

			b.Property<string>("DocumentNo")
				.IsRequired()
				.HasMaxLength(100)
				.HasColumnType("TEXT");

			b.Property<DateTime>("FiscalisedAt")
				.HasColumnType("TEXT");

			b.Property<string>("LastError")
				.HasMaxLength(2000)
				.HasColumnType("TEXT");

			b.Property<bool>("NeedsReport")
				.HasColumnType("INTEGER");

			b.Property<DateTime?>("NextAttemptAtUtc")
				.HasColumnType("TEXT");

			b.Property<string>("PayloadJson")
				.IsRequired()
				.HasColumnType("TEXT");

			b.Property<string>("PostedJson")
				.IsRequired()
				.HasColumnType("TEXT");

			b.Property<DateTime>("ReceivedAtUtc")
				.HasColumnType("TEXT");

			b.Property<string>("ReportedStatus")
				.HasMaxLength(20)
				.HasColumnType("TEXT");

			b.Property<string>("Status")
				.IsRequired()
				.HasMaxLength(20)
				.HasColumnType("TEXT");

			b.Property<double>("Total")
				.HasColumnType("REAL");

			b.Property<string>("Type")
				.IsRequired()
				.HasMaxLength(20)
				.HasColumnType("TEXT");

			b.Property<DateTime>("UpdatedAtUtc")
				.HasColumnType("TEXT");

			b.HasKey("Id");

			b.HasIndex("DocumentNo")
				.IsUnique();

			// Unlike the DocumentNo index, these two indexes allow repeated values.
			b.HasIndex("NeedsReport");

			b.HasIndex("Status");

			b.ToTable("CounterTransactions", (string)null);
		});

		// One row per Kind and Key pair. Inserting the same pair twice violates the composite key
		// rather than adding a second row.
		modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.PushedRecord", b =>
		{
			b.Property<string>("Kind")
				.HasMaxLength(20)
				.HasColumnType("TEXT");

			b.Property<string>("Key")
				.HasMaxLength(100)
				.HasColumnType("TEXT");

			b.Property<string>("Detail")
				.IsRequired()
				.HasMaxLength(100)
				.HasColumnType("TEXT");

			b.Property<string>("Hash")
				.IsRequired()
				.HasMaxLength(64)
				.HasColumnType("TEXT");

			b.Property<bool>("IsActive")
				.HasColumnType("INTEGER");

			b.Property<DateTime>("PushedAtUtc")
				.HasColumnType("TEXT");

			b.HasKey("Kind", "Key");

			b.ToTable("PushedRecords", (string)null);
		});

		// A name-value table keyed by Name, so each name holds a single Value of at most 4000
		// characters.
		modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.SyncStateEntry", b =>
		{
			b.Property<string>("Name")
				.HasMaxLength(100)
				.HasColumnType("TEXT");

			b.Property<DateTime>("UpdatedAtUtc")
				.HasColumnType("TEXT");

			b.Property<string>("Value")
				.IsRequired()
				.HasMaxLength(4000)
				.HasColumnType("TEXT");

			b.HasKey("Name");

			b.ToTable("SyncState", (string)null);
		});
	}
}
