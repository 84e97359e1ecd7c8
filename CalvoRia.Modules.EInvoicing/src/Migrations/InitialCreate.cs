/*
 * Up builds the schema for three tables (CounterTransactions, PushedRecords, SyncState) with TEXT,
 * INTEGER and REAL store types, then adds three indexes on CounterTransactions, and Down drops the
 * three tables again. The indexes are created only after the tables exist, since each refers to a
 * table made earlier in Up. No foreign keys link the tables, so they can be created and dropped in
 * any order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace CalvoRia.Modules.EInvoicing.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only AccountNo, LastError, NextAttemptAtUtc and ReportedStatus accept null.
            // PayloadJson and PostedJson have no maxLength, so their length is unbounded. DateTime
            // values are stored as TEXT and bool as INTEGER.
            migrationBuilder.CreateTable(
                name: "CounterTransactions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DocumentNo = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    AccountNo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Total = table.Column<double>(type: "REAL", nullable: false),
                    FiscalisedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PostedJson = table.Column<string>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    NextAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReportedStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    NeedsReport = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReceivedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the string Id alone, so two rows may share any other value unless
                    // an index below forbids it.
                    table.PrimaryKey("PK_CounterTransactions", x => x.Id);
                });

            // Every column here is required; Hash allows at most 64 characters.
            migrationBuilder.CreateTable(
                name: "PushedRecords",
                columns: table => new
                {
                    Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Hash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    PushedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // This composite key makes a Key unique only within its Kind: rows ("A", "1")
                    // and ("B", "1") can coexist, but a second ("A", "1") is rejected.
                    table.PrimaryKey("PK_PushedRecords", x => new { x.Kind, x.Key });
                });

            // Holds one Value of up to 4000 characters per Name.
            migrationBuilder.CreateTable(
                name: "SyncState",
                columns: table => new
                {
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncState", x => x.Name);
                });

            // With unique set, inserting a row whose DocumentNo already exists fails even when its
            // Id differs.
            migrationBuilder.CreateIndex(
                name: "IX_CounterTransactions_DocumentNo",
                table: "CounterTransactions",
                column: "DocumentNo",
                unique: true);

            // This index is non-unique, so many rows may share the same NeedsReport value.
            migrationBuilder.CreateIndex(
                name: "IX_CounterTransactions_NeedsReport",
                table: "CounterTransactions",
                column: "NeedsReport");

            // This index is non-unique as well, so many rows may share one Status.
            migrationBuilder.CreateIndex(
                name: "IX_CounterTransactions_Status",
                table: "CounterTransactions",
                column: "Status");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping CounterTransactions removes its three indexes along with it, so Down needs
            // no DropIndex calls.
            migrationBuilder.DropTable(
                name: "CounterTransactions");

            migrationBuilder.DropTable(
                name: "PushedRecords");

            migrationBuilder.DropTable(
                name: "SyncState");
        }
    }
}
