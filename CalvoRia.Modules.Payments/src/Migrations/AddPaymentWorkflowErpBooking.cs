/*
 * Adds three nullable columns to the PaymentWorkflows table for a booked amount, a currency code
 * of up to three characters and an exchange rate, and Down drops the same three columns to undo
 * it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Payments.Migrations
{
    /// <inheritdoc />
    public partial class AddPaymentWorkflowErpBooking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both decimal columns are declared as TEXT. Precision 18 and scale 4 allow fourteen
            // digits before the point and four after. Nullable means existing rows get null rather
            // than a default.
            migrationBuilder.AddColumn<decimal>(
                name: "ErpBookedAmount",
                table: "PaymentWorkflows",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ErpBookedCurrency",
                table: "PaymentWorkflows",
                type: "TEXT",
                maxLength: 3,
                nullable: true);

            // Precision 28 and scale 12 keep twelve fractional digits for the rate, more than the
            // amount's four.
            migrationBuilder.AddColumn<decimal>(
                name: "ErpExchangeRate",
                table: "PaymentWorkflows",
                type: "TEXT",
                precision: 28,
                scale: 12,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "ErpBookedAmount",
                table: "PaymentWorkflows");

            migrationBuilder.DropColumn(
                name: "ErpBookedCurrency",
                table: "PaymentWorkflows");

            migrationBuilder.DropColumn(
                name: "ErpExchangeRate",
                table: "PaymentWorkflows");
        }
    }
}
