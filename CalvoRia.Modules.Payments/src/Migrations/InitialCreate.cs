/*
 * Builds the module's starting schema on a fresh database. It creates five tables, for job
 * settings, outbox messages, payment workflows, their history and workflow error logs, then adds
 * all indexes once the tables exist. Only PaymentWorkflowHistories has a foreign key, to
 * PaymentWorkflows with cascade delete, so Down removes it before its parent. Down drops exactly
 * the five tables Up creates.
 */
using System;
using CalvoRia.Modules.Payments.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Payments.Migrations
{
    /// <summary>
    /// Written by hand from the model snapshot, minus what the later migrations add (the ERP booking columns,
    /// ProcessorSettlementPostings), so a fresh database reaches the snapshot's schema in order.
    /// </summary>
    [DbContext(typeof(PaymentsDbContext))]
    [Migration("20260901000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key-value settings rows; the unique index on Key allows one row per key, so a second
            // insert with the same key fails.
            migrationBuilder.CreateTable(
                name: "JobConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    LastUpdatedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    ConcurrencyToken = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_JobConfigurations", x => x.Id));

            // Outbox rows have a type name and required Content; ProcessedOnUtcTimestamp is the
            // only nullable timestamp, and both timestamps are indexed below.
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
                constraints: table => table.PrimaryKey("PK_OutboxMessages", x => x.Id));

            // Timestamp columns hold Unix milliseconds as INTEGER, since the archival job compares
            // them with ToUnixTimeMilliseconds values. DeletedTimestamp and DeletedBy stay null
            // until that job soft-deletes the row. Amount is a REAL, a double, and RetryCount
            // starts at 0 by database default.
            migrationBuilder.CreateTable(
                name: "PaymentWorkflows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SoltevikPaymentId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    OriginalPaymentDataJson = table.Column<string>(type: "TEXT", nullable: true),
                    AccountNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Amount = table.Column<double>(type: "REAL", nullable: true),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ErpTransactionId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    QrCodeUrl = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    VerificationCode = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LastErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    LastAttemptedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    SoltevikUpdatedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    SoltevikReversalRequestId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReversalCategory = table.Column<string>(type: "TEXT", nullable: true),
                    ReversalReason = table.Column<string>(type: "TEXT", nullable: true),
                    ReversedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    ConcurrencyToken = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_PaymentWorkflows", x => x.Id));

            // WorkflowId has no foreign key, so error log rows stay behind when their workflow is
            // purged, and the schema lets them name an id absent from PaymentWorkflows.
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
                constraints: table => table.PrimaryKey("PK_WorkflowErrorLogs", x => x.Id));

            // Each row records a step of one workflow, with an optional OldStatus, a required
            // NewStatus and a millisecond TimestampMs.
            migrationBuilder.CreateTable(
                name: "PaymentWorkflowHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PaymentWorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampMs = table.Column<long>(type: "INTEGER", nullable: false),
                    JobName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    IsError = table.Column<bool>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    OldStatus = table.Column<string>(type: "TEXT", nullable: true),
                    NewStatus = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the history row's own Id, not the workflow id, so one
                    // workflow can have many history rows.
                    table.PrimaryKey("PK_PaymentWorkflowHistories", x => x.Id);
                    // Cascade: deleting a PaymentWorkflows row deletes its history rows in the
                    // database, which lets the archival purge remove history without loading it.
                    table.ForeignKey(
                        name: "FK_PaymentWorkflowHistories_PaymentWorkflows_PaymentWorkflowId",
                        column: x => x.PaymentWorkflowId,
                        principalTable: "PaymentWorkflows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(name: "IX_JobConfigurations_Key", table: "JobConfigurations", column: "Key", unique: true);
            // These indexes let queries order or filter outbox rows by either timestamp without a
            // full table scan.
            migrationBuilder.CreateIndex(name: "IX_OutboxMessages_OccurredOnUtcTimestamp", table: "OutboxMessages", column: "OccurredOnUtcTimestamp");
            migrationBuilder.CreateIndex(name: "IX_OutboxMessages_ProcessedOnUtcTimestamp", table: "OutboxMessages", column: "ProcessedOnUtcTimestamp");
            // History indexes let queries filter for errors, load one workflow's history and
            // select a time range without scanning the table.
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflowHistories_IsError", table: "PaymentWorkflowHistories", column: "IsError");
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflowHistories_PaymentWorkflowId", table: "PaymentWorkflowHistories", column: "PaymentWorkflowId");
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflowHistories_TimestampMs", table: "PaymentWorkflowHistories", column: "TimestampMs");
            // Non-unique lookup indexes on workflow fields; SoltevikPaymentId is the only unique
            // one.
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_AccountNumber", table: "PaymentWorkflows", column: "AccountNumber");
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_ErpTransactionId", table: "PaymentWorkflows", column: "ErpTransactionId");
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_LastAttemptedAtTimestamp", table: "PaymentWorkflows", column: "LastAttemptedAtTimestamp");
            // Unique: ingesting the same Soltevik payment twice fails at this index rather than
            // creating a second workflow.
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_SoltevikPaymentId", table: "PaymentWorkflows", column: "SoltevikPaymentId", unique: true);
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_Status", table: "PaymentWorkflows", column: "Status");
            migrationBuilder.CreateIndex(name: "IX_PaymentWorkflows_VerificationCode", table: "PaymentWorkflows", column: "VerificationCode");
            // Both error log indexes are non-unique, since one workflow can log many errors.
            migrationBuilder.CreateIndex(name: "IX_WorkflowErrorLogs_OccurredTimestamp", table: "WorkflowErrorLogs", column: "OccurredTimestamp");
            migrationBuilder.CreateIndex(name: "IX_WorkflowErrorLogs_WorkflowId", table: "WorkflowErrorLogs", column: "WorkflowId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // JobConfigurations and OutboxMessages have no relations, so their place in this order
            // does not matter.
            migrationBuilder.DropTable(name: "JobConfigurations");
            migrationBuilder.DropTable(name: "OutboxMessages");
            // The child table goes first, so its foreign key never points at a dropped
            // PaymentWorkflows table.
            migrationBuilder.DropTable(name: "PaymentWorkflowHistories");
            migrationBuilder.DropTable(name: "WorkflowErrorLogs");
            // Dropped last, after its dependent history table.
            migrationBuilder.DropTable(name: "PaymentWorkflows");
        }
    }
}
