using System;
using CalvoRia.Modules.Statements.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalvoRia.Modules.Statements.Migrations
{
    [DbContext(typeof(StatementsDbContext))]
    [Migration("20260723025756_AddStatementCurrencyPartitioning")]
    public partial class AddStatementCurrencyPartitioning : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.7");

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementDistribution", b =>
                {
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

                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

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

                    b.HasIndex("StatementWorkflowId", "Channel")
                        .IsUnique()
                        .HasDatabaseName("IX_StatementDistributions_WorkflowId_Channel");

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

                    b.Property<int>("ConcurrencyToken")
                        .HasColumnType("INTEGER")
                        .IsConcurrencyToken();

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

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SoltevikUploadConfirmationId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.HasKey("Id");

                    b.HasIndex("LastAttemptedAtTimestamp")
                        .HasDatabaseName("IX_StatementWorkflows_LastAttemptedAtTimestamp");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_StatementWorkflows_Status");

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
                    b.HasOne("CalvoRia.Modules.Statements.Domain.StatementWorkflow", "StatementWorkflow")
                        .WithMany()
                        .HasForeignKey("StatementWorkflowId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("StatementWorkflow");
                });

            modelBuilder.Entity("CalvoRia.Modules.Statements.Domain.StatementWorkflowHistory", b =>
                {
                    b.HasOne("CalvoRia.Modules.Statements.Domain.StatementWorkflow", null)
                        .WithMany()
                        .HasForeignKey("StatementWorkflowId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
