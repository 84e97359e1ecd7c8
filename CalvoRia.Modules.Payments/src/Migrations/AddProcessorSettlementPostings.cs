/*
 * Creates the ProcessorSettlementPostings table, keyed by its own Guid. It holds one row per
 * processor settlement: amounts, currency, posting status with skip reason, the ERP references for
 * the net and fee postings, attempt count, last error and timestamps. Down drops the table again.
 */
using System;
using CalvoRia.Modules.Payments.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Payments.Migrations
{
    /// <summary>
    /// Written by hand: the ProcessorSettlementPostings table the snapshot holds and AddPaymentWorkflowErpBooking's
    /// model does not, so it comes after that migration.
    /// </summary>
    [DbContext(typeof(PaymentsDbContext))]
    [Migration("20260920000000_AddProcessorSettlementPostings")]
    public partial class AddProcessorSettlementPostings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column uses TEXT or INTEGER store types: Guids, dates and decimals map to
            // TEXT, and booleans, counts and timestamps map to INTEGER. Decimals allow precision
            // 18 and scale 4, which gives 14 integer and 4 fractional digits, and Currency holds
            // at most three characters. The ERP references, SkipReason, LastError,
            // CreditedAccountMasked and the last-attempt and posted timestamps may stay null,
            // while amounts, Attempts and CreatedTimestamp are required.
            migrationBuilder.CreateTable(
                name: "ProcessorSettlementPostings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SettlementId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PaymentProcessorName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PaymentProcessorCode = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SettlementDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ReconDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    TransferReference = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreditedAccountMasked = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    CreditedAccountRecognised = table.Column<bool>(type: "INTEGER", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    GrossAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    FeeAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    NetAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    IsBalanced = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SkipReason = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    NetErpReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FeeErpReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastAttemptTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    PostedTimestamp = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_ProcessorSettlementPostings", x => x.Id));

            // Unique, so a settlement has at most one posting row; inserting a second row with the
            // same SettlementId fails.
            migrationBuilder.CreateIndex(name: "IX_ProcessorSettlementPostings_SettlementId", table: "ProcessorSettlementPostings", column: "SettlementId", unique: true);
            // Non-unique index for lookups by Status, a value many rows share.
            migrationBuilder.CreateIndex(name: "IX_ProcessorSettlementPostings_Status", table: "ProcessorSettlementPostings", column: "Status");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops both indexes, so Down needs no DropIndex calls.
            migrationBuilder.DropTable(name: "ProcessorSettlementPostings");
        }
    }
}
