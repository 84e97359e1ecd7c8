using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.SharedKernel.Infrastructure.Persistence.Migrations.ChannelSettings;

/// <summary>The channel settings table, as the model snapshot describes it.</summary>
[DbContext(typeof(ChannelSettingsDbContext))]
[Migration("20260601000000_InitialCreate")]
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guids are stored as TEXT and bools and timestamps as INTEGER; of the audit columns, only
        // LastModifiedBy and the two Deleted columns may be null.
        migrationBuilder.CreateTable(
            name: "ChannelSettings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                Channel = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                ChannelConfigJson = table.Column<string>(type: "TEXT", nullable: true),
                CustomerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                EmailAddress = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                MobileNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                MaxRetryAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                Priority = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_ChannelSettings", x => x.Id));

        // This single-column index covers the same leading column as the composite unique index
        // below.
        migrationBuilder.CreateIndex(name: "IX_ChannelSettings_AccountNumber", table: "ChannelSettings", column: "AccountNumber");
        migrationBuilder.CreateIndex(name: "IX_ChannelSettings_Channel", table: "ChannelSettings", column: "Channel");
        // There is at most one row per account number and channel; saving a second row for the
        // same pair fails at the database.
        migrationBuilder.CreateIndex(name: "IX_ChannelSettings_AccountNumber_Channel", table: "ChannelSettings",
            columns: new[] { "AccountNumber", "Channel" }, unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also drops the three indexes created on it.
        migrationBuilder.DropTable(name: "ChannelSettings");
    }
}
