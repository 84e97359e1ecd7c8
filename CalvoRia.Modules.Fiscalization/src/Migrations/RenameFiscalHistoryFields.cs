/*
 * Changes the FiscalizedTransactionHistories table so that a TransactionId can appear in only one
 * row. Up drops the FiscalId column and both indexes that involve TransactionId, renames three
 * columns and one index, and ends by adding a unique index on TransactionId alone. Down undoes
 * those steps in reverse order, re-adding FiscalId and the two old indexes. BuildTargetModel
 * describes the module's whole model as it stands after Up, and its FiscalizedTransactionHistory
 * entry must match the table shape that Up leaves behind.
 */
using System;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvoRia.Modules.Fiscalization.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to FiscalizationDbContext. The Migration
    /// attribute gives the identifier that EF records in its history table once Up has run, and EF
    /// applies pending migrations in the order of these identifiers.
    /// </summary>
    [DbContext(typeof(FiscalizationDbContext))]
    [Migration("20260406153012_RenameFiscalHistoryFields")]
    public class RenameFiscalHistoryFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The plain TransactionId index is dropped because the unique index created at the end
            // of Up covers the same column, and keeping both would index TransactionId twice.
            migrationBuilder.DropIndex(
                name: "IX_FiscalizedTransactionHistories_TransactionId",
                table: "FiscalizedTransactionHistories");

            // This composite index references FiscalId, so it has to be removed before that column
            // is dropped two steps below.
            migrationBuilder.DropIndex(
                name: "UX_FiscalizedTransactionHistories_TransactionId_FiscalId",
                table: "FiscalizedTransactionHistories");

            // Dropping the column discards every stored FiscalId value. Down can re-add the
            // column, but it cannot restore these values.
            migrationBuilder.DropColumn(
                name: "FiscalId",
                table: "FiscalizedTransactionHistories");

            // A rename keeps each row's data, which a drop followed by an add would not. The three
            // new names must match the QrCodeUrl, FiscalizedAtTimestamp and VerificationCode
            // properties declared in BuildTargetModel.
            migrationBuilder.RenameColumn(
                name: "VerificationUrl",
                table: "FiscalizedTransactionHistories",
                newName: "QrCodeUrl");

            migrationBuilder.RenameColumn(
                name: "SubmittedAtTimestamp",
                table: "FiscalizedTransactionHistories",
                newName: "FiscalizedAtTimestamp");

            migrationBuilder.RenameColumn(
                name: "FiscalSignature",
                table: "FiscalizedTransactionHistories",
                newName: "VerificationCode");

            // Only the index name changes here. The index still covers the timestamp column
            // renamed just above, so no rebuild of its keys is needed.
            migrationBuilder.RenameIndex(
                name: "IX_FiscalizedTransactionHistories_SubmittedAtTimestamp",
                table: "FiscalizedTransactionHistories",
                newName: "IX_FiscalizedTransactionHistories_FiscalizedAtTimestamp");

            // This index is created last, once the old indexes are gone, so TransactionId ends up
            // with exactly one index. Creation fails if two existing rows share a TransactionId.
            // The old composite index allowed that, for example one transaction stored twice with
            // FiscalId "A" and "B".
            migrationBuilder.CreateIndex(
                name: "UX_FiscalizedTransactionHistories_TransactionId",
                table: "FiscalizedTransactionHistories",
                column: "TransactionId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up step by step in reverse. The unique TransactionId index goes first,
            // so that the non-unique index recreated below can take its place.
            migrationBuilder.DropIndex(
                name: "UX_FiscalizedTransactionHistories_TransactionId",
                table: "FiscalizedTransactionHistories");

            // Each rename restores an old column name without touching the data, so the values
            // written under the new names carry back across.
            migrationBuilder.RenameColumn(
                name: "VerificationCode",
                table: "FiscalizedTransactionHistories",
                newName: "FiscalSignature");

            migrationBuilder.RenameColumn(
                name: "QrCodeUrl",
                table: "FiscalizedTransactionHistories",
                newName: "VerificationUrl");

            migrationBuilder.RenameColumn(
                name: "FiscalizedAtTimestamp",
                table: "FiscalizedTransactionHistories",
                newName: "SubmittedAtTimestamp");

            // This rename must come after the column rename above, so that the index name and the
            // column name it describes agree again.
            migrationBuilder.RenameIndex(
                name: "IX_FiscalizedTransactionHistories_FiscalizedAtTimestamp",
                table: "FiscalizedTransactionHistories",
                newName: "IX_FiscalizedTransactionHistories_SubmittedAtTimestamp");

            // FiscalId is re-added as non-null with an empty-string default, so every existing row
            // receives the same value. The identifiers that Up dropped are not recovered.
            migrationBuilder.AddColumn<string>(
                name: "FiscalId",
                table: "FiscalizedTransactionHistories",
                type: "TEXT",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            // This recreates the non-unique lookup index on TransactionId that Up removed.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalizedTransactionHistories_TransactionId",
                table: "FiscalizedTransactionHistories",
                column: "TransactionId");

            // This index can only be created after FiscalId exists again. Because every row now
            // holds the same default FiscalId, the pair is unique exactly when TransactionId is
            // unique. The unique index from Up guaranteed that for the rows already stored, so
            // creation succeeds on them.
            migrationBuilder.CreateIndex(
                name: "UX_FiscalizedTransactionHistories_TransactionId_FiscalId",
                table: "FiscalizedTransactionHistories",
                columns: new[] { "TransactionId", "FiscalId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            // Entities are named by string rather than by CLR type, so this model snapshot does
            // not depend on the current shape of the domain classes.
            modelBuilder.Entity("CalvoRia.Modules.Fiscalization.Domain.FiscalDayWorkflow", b =>
                {
                    // Guids are stored as TEXT, and timestamps and counters as INTEGER. These are
                    // the SQLite column types that this provider mapping uses throughout.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ClosedAtTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClosureReportJson")
                        .HasColumnType("TEXT");

                    // As a concurrency token, the original value of this column is included in the
                    // WHERE clause of updates and deletes. If another writer has changed it in the
                    // meantime, no row matches and EF raises a concurrency exception instead of
                    // overwriting.
                    b.Property<int>("ConcurrencyToken")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeviceId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("FdmsDayId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("FiscalDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("OpenedAtTimestamp")
                        .HasColumnType("INTEGER");

                    // With a database default of 0, EF omits this property from the INSERT when it
                    // still holds the CLR default. The database then fills in 0, so a new workflow
                    // starts with no retries and zero totals.
                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TotalAmount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("decimal(18,2)")
                        .HasDefaultValue(0m);

                    b.Property<decimal>("TotalVat")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("decimal(18,2)")
                        .HasDefaultValue(0m);

                    b.Property<int>("TransactionCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    b.HasIndex("FdmsDayId")
                        .HasDatabaseName("IX_FiscalDayWorkflows_FdmsDayId");

                    // This unique index permits at most one workflow per FiscalDate, so inserting
                    // a second workflow for the same date is rejected by the database.
                    b.HasIndex("FiscalDate")
                        .IsUnique()
                        .HasDatabaseName("IX_FiscalDayWorkflows_FiscalDate");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_FiscalDayWorkflows_Status");

                    // Passing a null schema places the table in the database's default schema.
                    b.ToTable("FiscalDayWorkflows", (string)null);
                });

            // The link from history rows to their workflow is configured separately at the end of
            // this method.
            modelBuilder.Entity("CalvoRia.Modules.Fiscalization.Domain.FiscalDayWorkflowHistory", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("FiscalDayWorkflowId")
                        .HasColumnType("TEXT");

                    // Booleans are stored as INTEGER. The index declared below on this column
                    // supports filtering history rows by their error flag.
                    b.Property<bool>("IsError")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Message")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("NewStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OldStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Operation")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long>("TimestampMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FiscalDayWorkflowId")
                        .HasDatabaseName("IX_FiscalDayWorkflowHistories_FiscalDayWorkflowId");

                    b.HasIndex("IsError")
                        .HasDatabaseName("IX_FiscalDayWorkflowHistories_IsError");

                    b.HasIndex("TimestampMs")
                        .HasDatabaseName("IX_FiscalDayWorkflowHistories_TimestampMs");

                    b.ToTable("FiscalDayWorkflowHistories", (string)null);
                });

            // This entry is the target shape of the table that Up alters. It has no FiscalId, it
            // carries the three renamed columns, and it declares a unique index on TransactionId
            // only.
            modelBuilder.Entity("CalvoRia.Modules.Fiscalization.Domain.FiscalizedTransactionHistory", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("FiscalDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("FiscalizedAtTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<long>("GlobalReceiptNumber")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("QrCodeUrl")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<int>("ReceiptCounter")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TransactionId")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("VerificationCode")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FiscalDate")
                        .HasDatabaseName("IX_FiscalizedTransactionHistories_FiscalDate");

                    b.HasIndex("FiscalizedAtTimestamp")
                        .HasDatabaseName("IX_FiscalizedTransactionHistories_FiscalizedAtTimestamp");

                    // This index must keep the same name and uniqueness as the one created in Up.
                    // Otherwise the model and the database disagree about which index exists.
                    b.HasIndex("TransactionId")
                        .IsUnique()
                        .HasDatabaseName("UX_FiscalizedTransactionHistories_TransactionId");

                    b.ToTable("FiscalizedTransactionHistories", (string)null);
                });

            // WorkflowId is indexed, but no relationship is declared for it in this model, so the
            // database does not check its value against any table.
            modelBuilder.Entity("CalvoRia.SharedKernel.Domain.WorkflowErrorLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("FullErrorMessage")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StackTrace")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("WorkflowId")
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OccurredTimestamp")
                        .HasDatabaseName("IX_WorkflowErrorLogs_OccurredTimestamp");

                    b.HasIndex("WorkflowId")
                        .HasDatabaseName("IX_WorkflowErrorLogs_WorkflowId");

                    b.ToTable("WorkflowErrorLogs", (string)null);
                });

            // ProcessedOnUtcTimestamp is nullable and has its own index. Queries can therefore
            // split rows with and without that timestamp without scanning the whole table.
            modelBuilder.Entity("CalvoRia.SharedKernel.Events.OutboxMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredOnUtcTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ProcessedOnUtcTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OccurredOnUtcTimestamp")
                        .HasDatabaseName("IX_OutboxMessages_OccurredOnUtcTimestamp");

                    b.HasIndex("ProcessedOnUtcTimestamp")
                        .HasDatabaseName("IX_OutboxMessages_ProcessedOnUtcTimestamp");

                    b.ToTable("OutboxMessages", (string)null);
                });

            // This is a required relationship with cascade delete, so deleting a FiscalDayWorkflow
            // row also deletes its history rows. WithMany has no argument because the workflow
            // declares no collection navigation back to its history.
            modelBuilder.Entity("CalvoRia.Modules.Fiscalization.Domain.FiscalDayWorkflowHistory", b =>
                {
                    b.HasOne("CalvoRia.Modules.Fiscalization.Domain.FiscalDayWorkflow", "FiscalDayWorkflow")
                        .WithMany()
                        .HasForeignKey("FiscalDayWorkflowId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FiscalDayWorkflow");
                });
        }
    }
}
