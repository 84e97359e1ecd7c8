/*
 * Creates the payslips schema in SQLite: a PayslipWorkflows table, a PayslipWorkflowHistories
 * table tied to it by a cascading foreign key, and indexes for the usual lookups. Down drops both
 * tables in dependency order.
 */
using System;
using CalvoRia.Modules.Payslips.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Payslips.Migrations
{
    /// <summary>The payslip workflow and history tables, as the model snapshot describes them.</summary>
    [DbContext(typeof(PayslipsDbContext))]
    [Migration("20260601000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guids are stored as TEXT and every timestamp as an INTEGER long. Status is held as
            // TEXT of up to 50 characters. RetryCount has a database default of 0, so a row
            // inserted without a value starts at zero. The Deleted columns are the only nullable
            // audit fields besides LastModifiedBy.
            migrationBuilder.CreateTable(
                name: "PayslipWorkflows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConcurrencyToken = table.Column<int>(type: "INTEGER", nullable: false),
                    EmployeeCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    EmployeeName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PeriodYear = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LastErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    LastAttemptedAtTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    PayslipDataJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastModifiedTimestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeletedTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_PayslipWorkflows", x => x.Id));

            // OldStatus and NewStatus here are nullable TEXT with no length limit, unlike the
            // workflow's Status column. Message is required and capped at 2000 characters, like
            // LastErrorMessage.
            migrationBuilder.CreateTable(
                name: "PayslipWorkflowHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PayslipWorkflowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampMs = table.Column<long>(type: "INTEGER", nullable: false),
                    JobName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    IsError = table.Column<bool>(type: "INTEGER", nullable: false),
                    OldStatus = table.Column<string>(type: "TEXT", nullable: true),
                    NewStatus = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayslipWorkflowHistories", x => x.Id);
                    // With Cascade, deleting a workflow row also deletes all of its history rows,
                    // so history never outlives its workflow.
                    table.ForeignKey(
                        name: "FK_PayslipWorkflowHistories_PayslipWorkflows_PayslipWorkflowId",
                        column: x => x.PayslipWorkflowId,
                        principalTable: "PayslipWorkflows",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(name: "IX_PayslipWorkflowHistories_IsError", table: "PayslipWorkflowHistories", column: "IsError");
            // SQLite does not index foreign key columns by itself; this index serves both fetching
            // one workflow's history and the cascade delete.
            migrationBuilder.CreateIndex(name: "IX_PayslipWorkflowHistories_PayslipWorkflowId", table: "PayslipWorkflowHistories", column: "PayslipWorkflowId");
            // Supports reading history in time order or by time range across all workflows.
            migrationBuilder.CreateIndex(name: "IX_PayslipWorkflowHistories_TimestampMs", table: "PayslipWorkflowHistories", column: "TimestampMs");
            migrationBuilder.CreateIndex(name: "IX_PayslipWorkflows_EmployeeCode", table: "PayslipWorkflows", column: "EmployeeCode");
            // Column order matters here. The index serves filters on Status alone, or on Status
            // with year and month, but not on the period alone.
            migrationBuilder.CreateIndex(name: "IX_PayslipWorkflows_Status_PeriodYear_PeriodMonth", table: "PayslipWorkflows",
                columns: new[] { "Status", "PeriodYear", "PeriodMonth" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Histories go first because their foreign key references PayslipWorkflows.
            migrationBuilder.DropTable(name: "PayslipWorkflowHistories");
            migrationBuilder.DropTable(name: "PayslipWorkflows");
        }
    }
}
