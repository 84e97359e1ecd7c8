/*
 * Records the Entity Framework Core model of the statements context as the migrations tooling last
 * saw it: six entity types with their columns and indexes, and two foreign keys. The tooling
 * compares the current model with this snapshot to decide what the next migration must change, so
 * hand edits here alter what gets generated rather than the live schema. Guid and decimal
 * properties map to TEXT, and times are long INTEGER values, such as the Unix milliseconds the
 * archival job writes. Entities are declared first, and the relationships come afterwards in
 * separate blocks for the dependent types.
 */
#nullable disable
using System;
using CalvoRia.Modules.Statements.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#pragma warning disable 219, 612, 618

namespace CalvoRia.Modules.Statements.Migrations
{
    [DbContext(typeof(StatementsDbContext))]
    internal class StatementsDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.7");

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementDistribution", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF create the value on the client
                    // when the key is left empty at insert.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("AttemptedAtTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ChannelMetadataJson")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CompletedAtTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ReferenceId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // When a column has a database default, EF leaves it out of the INSERT while
                    // the property still holds its CLR default, so 0 here and the store default
                    // give the same result.
                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Required link to the owning workflow. The relationship block near the end
                    // restricts deleting the workflow while this row exists.
                    b.Property<Guid>("StatementWorkflowId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ViewLink")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Channel")
                        .HasDatabaseName("IX_StatementDistributions_Channel");

                    b.HasIndex("StatementWorkflowId")
                        .HasDatabaseName("IX_StatementDistributions_StatementWorkflowId");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_StatementDistributions_Status");

                    // A workflow can have at most one distribution row per channel, so a second
                    // row for the same channel fails at SaveChanges.
                    b.HasIndex("StatementWorkflowId", "Channel")
                        .IsUnique()
                        .HasDatabaseName("IX_StatementDistributions_WorkflowId_Channel");

                    // A null schema argument keeps the table in the database's default schema.
                    b.ToTable("StatementDistributions", (string)null);
                });

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementGenerationCheckpoint", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Currency")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LastCompletedAccount")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastUpdatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PeriodMonth")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PeriodYear")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // One checkpoint row per statement period: a second row for the same year and
                    // month violates this index.
                    b.HasIndex("PeriodYear", "PeriodMonth")
                        .IsUnique()
                        .HasDatabaseName("IX_StatementGenerationCheckpoints_Period");

                    b.ToTable("StatementGenerationCheckpoints", (string)null);
                });

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementWorkflow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // EF adds the original value of this token to the WHERE clause of every UPDATE
                    // and DELETE of a workflow. If another writer changed it first, no row matches
                    // and SaveChanges throws DbUpdateConcurrencyException, and that includes the
                    // archival job's soft-delete and purge saves.
                    b.Property<int>("ConcurrencyToken")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CurrencyCode")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CurrentCharges")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue(0m);

                    b.Property<string>("CustomerName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    // Soft-delete marker: null while the workflow is live, set to Unix
                    // milliseconds by the archival job along with DeletedBy, and compared against
                    // the purge cutoff.
                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("DueDateTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GeneratedStatementJson")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastAttemptedAtTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("OutstandingBalance")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue(0m);

                    b.Property<int>("PeriodMonth")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PeriodYear")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Status is stored as text, and the archival job's filter on four status
                    // values is matched against these stored strings.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SoltevikUploadConfirmationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // If an entity is inserted with Version still 0, EF omits the column, the
                    // store default writes 1, and EF reads that 1 back into the entity.
                    b.Property<int>("Version")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.HasKey("Id");

                    b.HasIndex("LastAttemptedAtTimestamp")
                        .HasDatabaseName("IX_StatementWorkflows_LastAttemptedAtTimestamp");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_StatementWorkflows_Status");

                    // Uniqueness covers period, account, currency and Version together, so one
                    // account and period can hold several workflows only if their versions differ.
                    b.HasIndex("PeriodYear", "PeriodMonth", "AccountNumber", "CurrencyCode", "Version")
                        .IsUnique()
                        .HasDatabaseName("IX_StatementWorkflows_Period_Account_Currency_Version");

                    b.ToTable("StatementWorkflows", (string)null);
                });

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementWorkflowHistory", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsError")
                        .HasColumnType("INTEGER");

                    b.Property<string>("JobName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("NewStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OldStatus")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("StatementWorkflowId")
                        .HasColumnType("TEXT");

                    b.Property<long>("TimestampMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Three single-column indexes serve lookups on the error flag, the workflow id
                    // and the timestamp separately; there is no composite index.
                    b.HasIndex("IsError")
                        .HasDatabaseName("IX_StatementWorkflowHistories_IsError");

                    b.HasIndex("StatementWorkflowId")
                        .HasDatabaseName("IX_StatementWorkflowHistories_StatementWorkflowId");

                    b.HasIndex("TimestampMs")
                        .HasDatabaseName("IX_StatementWorkflowHistories_TimestampMs");

                    b.ToTable("StatementWorkflowHistories", (string)null);
                });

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

                    // WorkflowId is indexed but no relationship is declared, so the database does
                    // not tie an error log to an existing workflow, and the archival purge leaves
                    // these rows in place.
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

                    // ProcessedOnUtcTimestamp is nullable and indexed apart from the occurrence
                    // time. RetryCount here has no database default, unlike the statement tables.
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

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementDistribution", b =>
                {
                    // Restrict makes the database reject deleting a workflow while any
                    // distribution still references it, and EF does not cascade the delete. The
                    // archival job removes distributions and histories in the same SaveChanges as
                    // their workflows, and EF orders the deletes so dependents go first. WithMany
                    // with no argument gives the workflow no collection, only this reference from
                    // the distribution.
                    b.HasOne("CalvoRia.Modules.Statements.Domain.StatementWorkflow", "StatementWorkflow")
                        .WithMany()
                        .HasForeignKey("StatementWorkflowId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("StatementWorkflow");
                });

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementWorkflowHistory", b =>
                {
                    // The same Restrict rule applies to history rows, but with no navigation on
                    // either side; the link exists only through the StatementWorkflowId value.
                    b.HasOne("CalvoRia.Modules.Statements.Domain.StatementWorkflow", null)
                        .WithMany()
                        .HasForeignKey("StatementWorkflowId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
