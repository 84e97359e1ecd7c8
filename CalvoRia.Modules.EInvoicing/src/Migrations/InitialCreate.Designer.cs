#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.EInvoicing.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CalvoRia.Modules.EInvoicing.Infrastructure.EInvoicingDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261006224055_InitialCreate")]
    partial class InitialCreate
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.CounterTransaction", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("AccountNo")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Int32>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.String>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("DocumentNo")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("FiscalisedAt")
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Boolean>("NeedsReport")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("NextAttemptAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("PostedJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("ReceivedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("ReportedStatus")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Double>("Total")
                        .HasColumnType("REAL");

                    b.Property<global::System.String>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("DocumentNo")
                        .IsUnique();

                    b.HasIndex("NeedsReport");

                    b.HasIndex("Status");

                    b.ToTable("CounterTransactions", (string)null);
                });

            modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.PushedRecord", b =>
                {
                    b.Property<global::System.String>("Kind")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("Key")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("Detail")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Boolean>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("PushedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Kind", "Key");

                    b.ToTable("PushedRecords", (string)null);
                });

            modelBuilder.Entity("CalvoRia.Modules.EInvoicing.Domain.SyncStateEntry", b =>
                {
                    b.Property<global::System.String>("Name")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.String>("Value")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.HasKey("Name");

                    b.ToTable("SyncState", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore 1591
