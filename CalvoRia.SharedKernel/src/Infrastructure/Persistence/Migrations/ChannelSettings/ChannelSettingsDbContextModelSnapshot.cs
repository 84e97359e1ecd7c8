/*
 * Holds the EF Core model for ChannelSettingsDbContext: a single entity stored in the
 * ChannelSettings table, which migration tooling compares with the current model to work out the
 * next migration. Column types follow SQLite storage classes: Guids are stored as TEXT, while
 * booleans, ints and longs are stored as INTEGER.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace CalvoRia.SharedKernel.Infrastructure.Persistence.Migrations.ChannelSettings;

[DbContext(typeof(ChannelSettingsDbContext))]
partial class ChannelSettingsDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.5");

        modelBuilder.Entity("CalvoRia.SharedKernel.Configuration.DistributionChannelSettings", b =>
            {
                // ValueGeneratedOnAdd on a Guid key lets EF Core create the Id on insert when none
                // is set.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("AccountNumber")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("Channel")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<string>("ChannelConfigJson")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedBy")
                    .HasColumnType("TEXT");

                // Timestamps are stored as 64-bit integers rather than date types.
                b.Property<long>("CreatedTimestamp")
                    .HasColumnType("INTEGER");

                b.Property<string>("CustomerName")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // DeletedBy and DeletedTimestamp are nullable, so a row with no deletion recorded
                // leaves both NULL.
                b.Property<Guid?>("DeletedBy")
                    .HasColumnType("TEXT");

                b.Property<long?>("DeletedTimestamp")
                    .HasColumnType("INTEGER");

                b.Property<string>("EmailAddress")
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<bool>("IsEnabled")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("LastModifiedBy")
                    .HasColumnType("TEXT");

                b.Property<long>("LastModifiedTimestamp")
                    .HasColumnType("INTEGER");

                b.Property<int>("MaxRetryAttempts")
                    .HasColumnType("INTEGER");

                b.Property<string>("MobileNumber")
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<int>("Priority")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // This index on AccountNumber alone serves lookups by account, separate from the
                // composite index below.
                b.HasIndex("AccountNumber")
                    .HasDatabaseName("IX_ChannelSettings_AccountNumber");

                b.HasIndex("Channel")
                    .HasDatabaseName("IX_ChannelSettings_Channel");

                // The pair must be unique, but AccountNumber is nullable, and SQLite treats NULLs
                // as distinct in unique indexes, so several rows with a NULL account may share one
                // Channel.
                b.HasIndex("AccountNumber", "Channel")
                    .IsUnique()
                    .HasDatabaseName("IX_ChannelSettings_AccountNumber_Channel");

                // A null schema maps the entity to ChannelSettings in the default schema.
                b.ToTable("ChannelSettings", (string)null);
            });
#pragma warning restore 612, 618
    }
}
