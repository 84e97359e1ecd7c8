/*
 * Up replaces the unique index on StatementWorkflows with one that also covers CurrencyCode, so an
 * account can hold one workflow per currency for a given period and version. It also adds a
 * nullable Currency column to StatementGenerationCheckpoints. Down undoes both changes in reverse
 * order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Statements.Migrations
{
    /// <inheritdoc />
    public partial class AddStatementCurrencyPartitioning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removed because it would still reject two currencies for the same period, account
            // and version.
            migrationBuilder.DropIndex(
                name: "IX_StatementWorkflows_Period_Account_Version",
                table: "StatementWorkflows");

            // Nullable, so existing checkpoint rows stay valid with no default value.
            migrationBuilder.AddColumn<string>(
                name: "Currency",
                table: "StatementGenerationCheckpoints",
                type: "TEXT",
                nullable: true);

            // For example, (2026, 7, "A1", "USD", 1) and (2026, 7, "A1", "EUR", 1) can now both
            // exist.
            migrationBuilder.CreateIndex(
                name: "IX_StatementWorkflows_Period_Account_Currency_Version",
                table: "StatementWorkflows",
                columns: new[]
                {
                    "PeriodYear",
                    "PeriodMonth",
                    "AccountNumber",
                    "CurrencyCode",
                    "Version"
                },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_StatementWorkflows_Period_Account_Currency_Version",
                table: "StatementWorkflows");

            // Any values stored in Currency are lost.
            migrationBuilder.DropColumn(
                name: "Currency",
                table: "StatementGenerationCheckpoints");

            // Fails if rows now differ only by CurrencyCode.
            migrationBuilder.CreateIndex(
                name: "IX_StatementWorkflows_Period_Account_Version",
                table: "StatementWorkflows",
                columns: new[]
                {
                    "PeriodYear",
                    "PeriodMonth",
                    "AccountNumber",
                    "Version"
                },
                unique: true);
        }
    }
}
