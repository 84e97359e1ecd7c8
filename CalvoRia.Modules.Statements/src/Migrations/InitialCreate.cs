/*
 * Creates the Statements module's first schema: outbox messages, per-period generation
 * checkpoints, statement workflows with their distributions and history, and workflow error logs.
 * Guids, strings and decimals are stored as TEXT, and ints, bools and Unix-millisecond longs as
 * INTEGER. Up creates the four tables that have no dependencies first, then the two child tables
 * whose foreign keys point at StatementWorkflows, and then every index. Down drops the tables in
 * an order that removes both children before StatementWorkflows.
 */
using System;
using CalvoRia.Modules.Statements.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Statements.Migrations
{
    /// <summary>
    /// The schema before AddStatementCurrencyPartitioning: checkpoints without a currency and the
    /// workflow key on period, account and version.
    /// </summary>
    [DbContext(typeof(StatementsDbContext))]
    [Migration("20260601000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns match the OutboxMessage class one for one. Type holds the event's full type
            // name, up to 500 characters, which IntegrationEventTypeRegistry resolves back to a
            // type. A null ProcessedOnUtcTimestamp marks a message not yet processed, which is
            // what OutboxMessage.IsProcessed reads.
            migrationBuilder.CreateTable(
                name: "OutboxMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    Error = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    OccurredOnUtcTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    ProcessedOnUtcTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_OutboxMessages", x => x.Id));

            // Nothing here records a currency, so at this stage each period has a single
            // checkpoint, enforced by the unique index on PeriodYear and PeriodMonth below.
            // LastCompletedAccount is a decimal stored as TEXT, like the other decimal columns in
            // this schema.
            migrationBuilder.CreateTable(
                name: "StatementGenerationCheckpoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PeriodYear = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    LastCompletedAccount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LastUpdatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_StatementGenerationCheckpoints", x => x.Id));

            // OutstandingBalance and CurrentCharges are decimals stored as TEXT with a default of
            // 0. Version defaults to 1 and RetryCount to 0, so inserts that leave them out still
            // satisfy NOT NULL. The audit columns store Unix milliseconds plus Guid user ids, and
            // only CreatedBy is required. CurrencyCode is a nullable column here and has no part
            // in any key.
            migrationBuilder.CreateTable(
                name: "StatementWorkflows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConcurrencyToken = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodYear = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LastErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    LastAttemptedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    GeneratedStatementJson = table.Column<string>(type: "TEXT", nullable: true),
                    SoltevikUploadConfirmationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CurrencyCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    OutstandingBalance = table.Column<decimal>(type: "TEXT", nullable: false, defaultValue: 0m),
                    CurrentCharges = table.Column<decimal>(type: "TEXT", nullable: false, defaultValue: 0m),
                    DueDateTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_StatementWorkflows", x => x.Id));

            // WorkflowId has an index but no foreign key. The database therefore never checks it
            // against StatementWorkflows, and error rows remain when a workflow row is removed.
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

            // Each row holds the state of one delivery channel for one workflow. The composite
            // unique index below allows at most one row per workflow and channel, so a retry has
            // to update the existing row rather than insert another.
            migrationBuilder.CreateTable(
                name: "StatementDistributions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StatementWorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Channel = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    AttemptedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    CompletedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    ReferenceId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ViewLink = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    ErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ChannelMetadataJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StatementDistributions", x => x.Id);
                    // Restrict means a StatementWorkflows row cannot be deleted while distribution
                    // rows still reference it. Those rows must be removed first.
                    table.ForeignKey(
                        name: "FK_StatementDistributions_StatementWorkflows_StatementWorkflowId",
                        column: x => x.StatementWorkflowId,
                        principalTable: "StatementWorkflows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Append-style log of status changes for a workflow. OldStatus is nullable, so an
            // entry can record a status with no earlier one, while NewStatus is always required.
            migrationBuilder.CreateTable(
                name: "StatementWorkflowHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StatementWorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampMs = table.Column<long>(type: "INTEGER", nullable: false),
                    JobName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    IsError = table.Column<bool>(type: "INTEGER", nullable: false),
                    OldStatus = table.Column<string>(type: "TEXT", nullable: true),
                    NewStatus = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StatementWorkflowHistories", x => x.Id);
                    // Uses the same Restrict rule as distributions, so a workflow with any history
                    // rows cannot be deleted until that history is removed.
                    table.ForeignKey(
                        name: "FK_StatementWorkflowHistories_StatementWorkflows_StatementWorkflowId",
                        column: x => x.StatementWorkflowId,
                        principalTable: "StatementWorkflows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The outbox indexes support queries on when a message occurred and whether it has
            // been processed, because ProcessedOnUtcTimestamp is null until then.
            migrationBuilder.CreateIndex(name: "IX_OutboxMessages_OccurredOnUtcTimestamp", table: "OutboxMessages", column: "OccurredOnUtcTimestamp");
            migrationBuilder.CreateIndex(name: "IX_OutboxMessages_ProcessedOnUtcTimestamp", table: "OutboxMessages", column: "ProcessedOnUtcTimestamp");
            migrationBuilder.CreateIndex(name: "IX_StatementDistributions_Channel", table: "StatementDistributions", column: "Channel");
            migrationBuilder.CreateIndex(name: "IX_StatementDistributions_StatementWorkflowId", table: "StatementDistributions", column: "StatementWorkflowId");
            migrationBuilder.CreateIndex(name: "IX_StatementDistributions_Status", table: "StatementDistributions", column: "Status");
            // Unique on the pair. Inserting a second row for the same workflow and channel, for
            // example the same channel twice for one workflow Id, fails with a constraint
            // violation.
            migrationBuilder.CreateIndex(name: "IX_StatementDistributions_WorkflowId_Channel", table: "StatementDistributions",
                columns: new[] { "StatementWorkflowId", "Channel" }, unique: true);
            // Unique per month. Inserting a second checkpoint for the same PeriodYear and
            // PeriodMonth is rejected, so a job must update the existing row to advance
            // LastCompletedAccount.
            migrationBuilder.CreateIndex(name: "IX_StatementGenerationCheckpoints_Period", table: "StatementGenerationCheckpoints",
                columns: new[] { "PeriodYear", "PeriodMonth" }, unique: true);
            // These separate indexes let history be filtered by error flag, by workflow or by time
            // without scanning the whole table.
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflowHistories_IsError", table: "StatementWorkflowHistories", column: "IsError");
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflowHistories_StatementWorkflowId", table: "StatementWorkflowHistories", column: "StatementWorkflowId");
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflowHistories_TimestampMs", table: "StatementWorkflowHistories", column: "TimestampMs");
            // Indexes on Status and LastAttemptedAtTimestamp let workflows be found by their
            // current state and by the time they were last attempted.
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflows_LastAttemptedAtTimestamp", table: "StatementWorkflows", column: "LastAttemptedAtTimestamp");
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflows_Status", table: "StatementWorkflows", column: "Status");
            // This is the workflow key. One account in one period can have several rows only if
            // their Version differs, so the first row takes the default 1 and a later one needs 2.
            // The key has no currency column, so the same account in the same period cannot hold
            // two rows with equal versions in different currencies.
            migrationBuilder.CreateIndex(name: "IX_StatementWorkflows_Period_Account_Version", table: "StatementWorkflows",
                columns: new[] { "PeriodYear", "PeriodMonth", "AccountNumber", "Version" }, unique: true);
            migrationBuilder.CreateIndex(name: "IX_WorkflowErrorLogs_OccurredTimestamp", table: "WorkflowErrorLogs", column: "OccurredTimestamp");
            migrationBuilder.CreateIndex(name: "IX_WorkflowErrorLogs_WorkflowId", table: "WorkflowErrorLogs", column: "WorkflowId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // OutboxMessages has no relationships, so its place in this order does not matter.
            migrationBuilder.DropTable(name: "OutboxMessages");
            // Both child tables are dropped before StatementWorkflows at the end. Their Restrict
            // foreign keys reference it, so dropping the parent first could be refused while those
            // keys exist.
            migrationBuilder.DropTable(name: "StatementDistributions");
            migrationBuilder.DropTable(name: "StatementGenerationCheckpoints");
            migrationBuilder.DropTable(name: "StatementWorkflowHistories");
            migrationBuilder.DropTable(name: "WorkflowErrorLogs");
            // Dropped last, once no table still references it.
            migrationBuilder.DropTable(name: "StatementWorkflows");
        }
    }
}
