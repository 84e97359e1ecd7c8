/*
 * Extends the fiscal history table with the receipt's amount, VAT, fiscal day number, ZIMRA
 * receipt id, signed receipt JSON and a tax-resolution summary, and creates a table of observed
 * service codes with a unique index on the code. Up adds the six columns, then the table and its
 * index. Down drops the table and then the same six columns, so a rollback discards everything
 * they held.
 */
using System;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Fiscalization.Migrations
{
    /// <summary>
    /// The receipt ledger on top of RenameFiscalHistoryFields: amounts, tax resolution, signed
    /// receipt and ZIMRA ids on the history rows, and the observed service codes.
    /// </summary>
    [DbContext(typeof(FiscalizationDbContext))]
    [Migration("20261214023428_AddFiscalReceiptLedger")]
    public partial class AddFiscalReceiptLedger : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so rows already in the table read as a zero amount
            // after the upgrade. New rows get the signed receipt's total from FdmsService.
            migrationBuilder.AddColumn<decimal>(
                name: "Amount",
                table: "FiscalizedTransactionHistories",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing rows get null. FdmsService refuses a credit note against an
            // original whose FiscalDayNo or ZimraReceiptId is null.
            migrationBuilder.AddColumn<int>(
                name: "FiscalDayNo",
                table: "FiscalizedTransactionHistories",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedReceiptJson",
                table: "FiscalizedTransactionHistories",
                type: "TEXT",
                nullable: true);

            // Holds the "; "-joined per-line summary FdmsService builds, each part naming the line
            // description, the resolved tax, its rate or "exempt", and the resolution source.
            migrationBuilder.AddColumn<string>(
                name: "TaxResolutionSummary",
                table: "FiscalizedTransactionHistories",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            // Same default as Amount: existing rows read 0, and new rows take the sum of the
            // signed receipt's tax amounts.
            migrationBuilder.AddColumn<decimal>(
                name: "VatAmount",
                table: "FiscalizedTransactionHistories",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // Null until ZIMRA's receipt id is known. GetFiscalDeliveryAsync treats a non-null
            // value as accepted and fills it in when the SDK reports the receipt as submitted.
            migrationBuilder.AddColumn<long>(
                name: "ZimraReceiptId",
                table: "FiscalizedTransactionHistories",
                type: "INTEGER",
                nullable: true);

            // One row per service code seen on transaction lines, counting occurrences and keeping
            // the last declared rate and the last resolution's source, tax name and tax id. The
            // resolution columns are nullable because a line whose tax did not resolve is still
            // recorded.
            migrationBuilder.CreateTable(
                name: "ServiceTaxObservations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServiceCode = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    OccurrenceCount = table.Column<long>(type: "INTEGER", nullable: false),
                    LastDeclaredRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: true),
                    LastResolvedVia = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    LastResolvedTaxName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    LastResolvedTaxId = table.Column<int>(type: "INTEGER", nullable: true),
                    FirstSeenTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastSeenTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceTaxObservations", x => x.Id);
                });

            // Unique, so a code can have only one row. FdmsService trims codes before recording,
            // so padded and unpadded forms share a row.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceTaxObservations_ServiceCode",
                table: "ServiceTaxObservations",
                column: "ServiceCode",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ServiceTaxObservations");

            migrationBuilder.DropColumn(
                name: "Amount",
                table: "FiscalizedTransactionHistories");

            migrationBuilder.DropColumn(
                name: "FiscalDayNo",
                table: "FiscalizedTransactionHistories");

            migrationBuilder.DropColumn(
                name: "SignedReceiptJson",
                table: "FiscalizedTransactionHistories");

            migrationBuilder.DropColumn(
                name: "TaxResolutionSummary",
                table: "FiscalizedTransactionHistories");

            migrationBuilder.DropColumn(
                name: "VatAmount",
                table: "FiscalizedTransactionHistories");

            migrationBuilder.DropColumn(
                name: "ZimraReceiptId",
                table: "FiscalizedTransactionHistories");
        }
    }
}
