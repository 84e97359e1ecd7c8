/*
 * Creates the fiscalisation module's starting SQLite schema. That schema has fiscal day workflows
 * with their status history, fiscalised transaction history, an outbox and a workflow error log,
 * plus the indexes on each. Up creates the workflow table before its history table, which
 * references it. Down drops the same five tables in an order that never leaves a foreign key
 * pointing at a dropped table.
 */
using System;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Fiscalization.Migrations
{
    /// <summary>
    /// The schema RenameFiscalHistoryFields starts from: the history rows still carry FiscalId,
    /// VerificationUrl, FiscalSignature and SubmittedAtTimestamp, unique per (TransactionId, FiscalId).
    /// </summary>
    [DbContext(typeof(FiscalizationDbContext))]
    [Migration("20260301000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per fiscal day (see the unique FiscalDate index). Instants are INTEGER
            // longs, not DateTime. SQLite treats maxLength and decimal(18,2) as declared types
            // only and does not enforce them. The zero defaults on the counters, totals and
            // RetryCount fill rows inserted without those columns.
            migrationBuilder.CreateTable(
                name: "FiscalDayWorkflows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConcurrencyToken = table.Column<int>(type: "INTEGER", nullable: false),
                    FiscalDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    OpenedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    ClosedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FdmsDayId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    TransactionCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false, defaultValue: 0m),
                    TotalVat = table.Column<decimal>(type: "decimal(18,2)", nullable: false, defaultValue: 0m),
                    LastErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    ClosureReportJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Guid keys are stored as TEXT, so key comparisons are string comparisons.
                    table.PrimaryKey("PK_FiscalDayWorkflows", x => x.Id);
                });

            // Receipt data per fiscalised transaction. The audit columns match the workflow
            // table's: Created* are required, and LastModifiedBy and the Deleted* pair are
            // nullable.
            migrationBuilder.CreateTable(
                name: "FiscalizedTransactionHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TransactionId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    FiscalId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    VerificationUrl = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    FiscalSignature = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    SubmittedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    ReceiptCounter = table.Column<int>(type: "INTEGER", nullable: false),
                    GlobalReceiptNumber = table.Column<long>(type: "INTEGER", nullable: false),
                    FiscalDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No foreign key here: TransactionId and FiscalDate are plain columns, so
                    // history rows do not depend on any workflow row.
                    table.PrimaryKey("PK_FiscalizedTransactionHistories", x => x.Id);
                });

            // An outbox row holds a type name and its Content. The nullable
            // ProcessedOnUtcTimestamp and the occurrence time are both indexed further down, so
            // rows can be filtered and ordered on them without a table scan.
            migrationBuilder.CreateTable(
                name: "OutboxMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    Error = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    OccurredOnUtcTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    ProcessedOnUtcTimestamp = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Unlike the other tables, the outbox has no audit columns; RetryCount has no
                    // default, so every insert must supply it.
                    table.PrimaryKey("PK_OutboxMessages", x => x.Id);
                });

            // Error rows refer to a workflow only by WorkflowId and WorkflowType, with no foreign
            // key, so they can point at any workflow kind and are kept when that workflow's row is
            // removed.
            migrationBuilder.CreateTable(
                name: "WorkflowErrorLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkflowType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    FullErrorMessage = table.Column<string>(type: "TEXT", nullable: false),
                    StackTrace = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredTimestamp = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowErrorLogs", x => x.Id);
                });

            // Created after FiscalDayWorkflows, because its foreign key needs that table to exist
            // first.
            migrationBuilder.CreateTable(
                name: "FiscalDayWorkflowHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FiscalDayWorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Operation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    TimestampMs = table.Column<long>(type: "INTEGER", nullable: false),
                    IsError = table.Column<bool>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    OldStatus = table.Column<string>(type: "TEXT", nullable: false),
                    NewStatus = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // OldStatus and NewStatus are required TEXT, so each history row records a
                    // transition between two named statuses.
                    table.PrimaryKey("PK_FiscalDayWorkflowHistories", x => x.Id);
                    // Cascade means deleting a workflow row also deletes its history rows. SQLite
                    // applies this only while foreign key checking is on for the connection.
                    table.ForeignKey(
                        name: "FK_FiscalDayWorkflowHistories_FiscalDayWorkflows_FiscalDayWorkflowId",
                        column: x => x.FiscalDayWorkflowId,
                        principalTable: "FiscalDayWorkflows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign key columns on its own, so this index serves
            // per-workflow history lookups and the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflowHistories_FiscalDayWorkflowId",
                table: "FiscalDayWorkflowHistories",
                column: "FiscalDayWorkflowId");

            // Lets queries pick out error entries without scanning every history row.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflowHistories_IsError",
                table: "FiscalDayWorkflowHistories",
                column: "IsError");

            // Supports ordering or filtering history by its millisecond timestamp.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflowHistories_TimestampMs",
                table: "FiscalDayWorkflowHistories",
                column: "TimestampMs");

            // Non-unique and on a nullable column, so many workflows may have no FdmsDayId and
            // duplicates are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflows_FdmsDayId",
                table: "FiscalDayWorkflows",
                column: "FdmsDayId");

            // Unique, so inserting a second workflow for a date that already has one fails.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflows_FiscalDate",
                table: "FiscalDayWorkflows",
                column: "FiscalDate",
                unique: true);

            // Speeds up finding workflows in a given status.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalDayWorkflows_Status",
                table: "FiscalDayWorkflows",
                column: "Status");

            // Non-unique, since many transactions share a fiscal date.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalizedTransactionHistories_FiscalDate",
                table: "FiscalizedTransactionHistories",
                column: "FiscalDate");

            // Supports range queries over submission time.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalizedTransactionHistories_SubmittedAtTimestamp",
                table: "FiscalizedTransactionHistories",
                column: "SubmittedAtTimestamp");

            // Non-unique, so one transaction can own several history rows.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalizedTransactionHistories_TransactionId",
                table: "FiscalizedTransactionHistories",
                column: "TransactionId");

            // Together with the index above, one TransactionId can have several rows with
            // different FiscalIds, but inserting the same (TransactionId, FiscalId) pair twice
            // fails.
            migrationBuilder.CreateIndex(
                name: "UX_FiscalizedTransactionHistories_TransactionId_FiscalId",
                table: "FiscalizedTransactionHistories",
                columns: new[] { "TransactionId", "FiscalId" },
                unique: true);

            // Supports reading outbox messages in the order they occurred.
            migrationBuilder.CreateIndex(
                name: "IX_OutboxMessages_OccurredOnUtcTimestamp",
                table: "OutboxMessages",
                column: "OccurredOnUtcTimestamp");

            // Lets queries find messages by whether, or when, they were processed.
            migrationBuilder.CreateIndex(
                name: "IX_OutboxMessages_ProcessedOnUtcTimestamp",
                table: "OutboxMessages",
                column: "ProcessedOnUtcTimestamp");

            // Supports listing error entries by time.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowErrorLogs_OccurredTimestamp",
                table: "WorkflowErrorLogs",
                column: "OccurredTimestamp");

            // Supports fetching all errors for one workflow.
            migrationBuilder.CreateIndex(
                name: "IX_WorkflowErrorLogs_WorkflowId",
                table: "WorkflowErrorLogs",
                column: "WorkflowId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The history table goes first because its foreign key references FiscalDayWorkflows.
            // Dropping a table also drops its indexes, so there are no separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "FiscalDayWorkflowHistories");

            migrationBuilder.DropTable(
                name: "FiscalizedTransactionHistories");

            migrationBuilder.DropTable(
                name: "OutboxMessages");

            migrationBuilder.DropTable(
                name: "WorkflowErrorLogs");

            // Dropped last, once nothing references it any more.
            migrationBuilder.DropTable(
                name: "FiscalDayWorkflows");
        }
    }
}
