/*
 * Records the payments context's database model as six SQLite tables: configuration entries,
 * payment workflows with their history rows, processor settlement postings, workflow error logs
 * and outbox messages. BuildModel declares each entity's columns, keys and indexes in turn, then
 * declares the single relationship, a required cascading link from history rows to workflows.
 * Guids, strings, decimals and DateOnly values map to TEXT columns, while integers, booleans and
 * timestamps map to INTEGER, so every timestamp is a plain long rather than a date type. Nothing
 * here runs against the database; it only describes the schema.
 */
using System;
using CalvoRia.Modules.Payments.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalvoRia.Modules.Payments.Migrations
{
    [DbContext(typeof(PaymentsDbContext))]
    partial class PaymentsDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// This snapshot is compared against the current model when a new migration is added, so it
        /// has to match the latest migration exactly; edits here change what the next migration
        /// generates.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version that produced the snapshot.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // Configuration entries: a Guid primary key, a unique string Key, an optional Value
            // and a required long timestamp, guarded by a long concurrency token.
            modelBuilder.Entity("CalvoRia.Modules.Payments.Domain.JobConfiguration", b =>
                {
                    // The Guid key is stored as TEXT and generated on add, so EF Core supplies a
                    // new Guid when an entity is added with an empty Id; every table below repeats
                    // this pattern.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A long concurrency token: an update whose stored token no longer matches the
                    // value read fails with a concurrency exception instead of overwriting another
                    // writer's change.
                    b.Property<long>("ConcurrencyToken")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // Unique below, so each setting key maps to exactly one row; inserting a
                    // duplicate key fails at the database.
                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // A non-nullable long with no database default, so the value EF sends on
                    // insert (0 if never set) is what gets stored.
                    b.Property<long>("LastUpdatedAtTimestamp")
                        .HasColumnType("INTEGER");

                    // Nullable: a key may exist with no value.
                    b.Property<string>("Value")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // Id is the only primary key; Key is kept unique by its index rather than by
                    // being the key.
                    b.HasKey("Id");

                    b.HasIndex("Key")
                        .IsUnique()
                        .HasDatabaseName("IX_JobConfigurations_Key");

                    // The table name is fixed explicitly, so renaming the entity class alone does
                    // not rename the table.
                    b.ToTable("JobConfigurations");
                });

            // The largest entity: one row per SoltevikPaymentId, holding amounts, Erp booking
            // fields, reversal fields, retry bookkeeping and audit columns, guarded by an int
            // concurrency token.
            modelBuilder.Entity("CalvoRia.Modules.Payments.Domain.PaymentWorkflow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Optional because it has no IsRequired, so the column accepts null; its index
                    // is not unique, so several workflows can share an account number.
                    b.Property<string>("AccountNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Stored as TEXT like the booked amounts below, so the decimal keeps every digit.
                    b.Property<decimal?>("Amount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Unlike JobConfiguration this token is an int; updates must still carry the
                    // value read or they fail as concurrent changes.
                    b.Property<int>("ConcurrencyToken")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // CreatedBy and CreatedTimestamp are non-nullable value types and therefore
                    // required. Further down, LastModifiedBy and both deletion columns allow null,
                    // while LastModifiedTimestamp is required.
                    b.Property<Guid>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    // Capped at 10 characters here, while ErpBookedCurrency below is capped at 3,
                    // so the two currency columns do not share a length.
                    b.Property<string>("Currency")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DeletedBy")
                        .HasColumnType("TEXT");

                    // Both deletion columns are optional, so a row with no deletion data stores
                    // null in each.
                    b.Property<long?>("DeletedTimestamp")
                        .HasColumnType("INTEGER");

                    // SQLite has no decimal type, so precision-bearing decimals are kept as TEXT;
                    // 18,4 allows 14 integer digits and 4 fractional, e.g. 12345.6789.
                    b.Property<decimal?>("ErpBookedAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("ErpBookedCurrency")
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    // 28,12 keeps twelve fractional digits for the rate, so a value like
                    // 1.085312345678 survives without rounding.
                    b.Property<decimal?>("ErpExchangeRate")
                        .HasPrecision(28, 12)
                        .HasColumnType("TEXT");

                    // Indexed but not unique, so lookups by this id can use the index, two
                    // workflows may hold the same value, and null is allowed.
                    b.Property<string>("ErpTransactionId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Non-nullable and, unlike RetryCount, without a database default, so the
                    // value EF sends on insert (0 if never set) is what gets stored.
                    b.Property<long>("LastAttemptedAtTimestamp")
                        .HasColumnType("INTEGER");

                    // The 2000-character cap lives in the model; a SQLite TEXT column does not
                    // itself limit length.
                    b.Property<string>("LastErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LastModifiedBy")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastModifiedTimestamp")
                        .HasColumnType("INTEGER");

                    // No max length and optional, so the column takes text of any size or null; it
                    // has no index.
                    b.Property<string>("OriginalPaymentDataJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("QrCodeUrl")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // Defaults to 0 in the database, so a row inserted without a count starts at
                    // zero retries.
                    b.Property<int>("RetryCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // ReversalCategory, ReversalReason, ReversedAtTimestamp and
                    // SoltevikReversalRequestId are all nullable, so a row can leave all four
                    // empty.
                    b.Property<string>("ReversalCategory")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReversalReason")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ReversedAtTimestamp")
                        .HasColumnType("INTEGER");

                    // Status values are kept as text; the index below supports filtering workflows
                    // by state.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required and uniquely indexed: at most one workflow per Soltevik payment id,
                    // and a second insert for the same id fails.
                    b.Property<string>("SoltevikPaymentId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SoltevikReversalRequestId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("SoltevikUpdatedAtTimestamp")
                        .HasColumnType("INTEGER");

                    // Optional and indexed but not unique, so rows can be found by code, and codes
                    // may repeat or be null.
                    b.Property<string>("VerificationCode")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // Id is the primary key; SoltevikPaymentId is kept unique by its index rather
                    // than by being the key.
                    b.HasKey("Id");

                    b.HasIndex("AccountNumber")
                        .HasDatabaseName("IX_PaymentWorkflows_AccountNumber");

                    b.HasIndex("ErpTransactionId")
                        .HasDatabaseName("IX_PaymentWorkflows_ErpTransactionId");

                    // Indexed so workflows can be selected by when they were last attempted.
                    b.HasIndex("LastAttemptedAtTimestamp")
                        .HasDatabaseName("IX_PaymentWorkflows_LastAttemptedAtTimestamp");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_PaymentWorkflows_Status");

                    b.HasIndex("SoltevikPaymentId")
                        .IsUnique()
                        .HasDatabaseName("IX_PaymentWorkflows_SoltevikPaymentId");

                    b.HasIndex("VerificationCode")
                        .HasDatabaseName("IX_PaymentWorkflows_VerificationCode");

                    b.ToTable("PaymentWorkflows");
                });

            // Status-change rows for a workflow: each records an old and a new status, a job name,
            // a message and an error flag, linked to its workflow through PaymentWorkflowId.
            modelBuilder.Entity("CalvoRia.Modules.Payments.Domain.PaymentWorkflowHistory", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A bool stored as an INTEGER 0 or 1; its index below lets error rows be
                    // filtered.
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

                    // NewStatus is required but OldStatus below is not, so a row can record a
                    // status with no previous one.
                    b.Property<string>("NewStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OldStatus")
                        .HasColumnType("TEXT");

                    // Every history row must point at an existing workflow; see the cascade rule
                    // at the end.
                    b.Property<Guid>("PaymentWorkflowId")
                        .HasColumnType("TEXT");

                    b.Property<long>("TimestampMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // IsError, PaymentWorkflowId and TimestampMs each get their own non-unique
                    // index, so a filter on any one of them can use an index.
                    b.HasIndex("IsError")
                        .HasDatabaseName("IX_PaymentWorkflowHistories_IsError");

                    // Indexes the foreign key used by the cascade at the end, so finding a
                    // workflow's history rows, including during a cascade delete, can use the
                    // index.
                    b.HasIndex("PaymentWorkflowId")
                        .HasDatabaseName("IX_PaymentWorkflowHistories_PaymentWorkflowId");

                    b.HasIndex("TimestampMs")
                        .HasDatabaseName("IX_PaymentWorkflowHistories_TimestampMs");

                    b.ToTable("PaymentWorkflowHistories");
                });

            // Settlement postings: gross, fee and net amounts with their Erp references, attempt
            // tracking, status and skip reason, and the settlement and recon dates.
            modelBuilder.Entity("CalvoRia.Modules.Payments.Domain.ProcessorSettlementPosting", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A required int with no database default, unlike PaymentWorkflow.RetryCount,
                    // so EF writes the entity's value on insert, 0 if never set.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedTimestamp")
                        .HasColumnType("INTEGER");

                    // Optional and capped at 64 characters. The recognised flag below is a
                    // separate required column, so a masked account can be stored whether or not
                    // the flag is set.
                    b.Property<string>("CreditedAccountMasked")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("CreditedAccountRecognised")
                        .HasColumnType("INTEGER");

                    // Required and at most 3 characters, matching ErpBookedCurrency's cap rather
                    // than PaymentWorkflow.Currency's 10.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    // Gross, fee and net are all decimals at 18,4 stored as TEXT so amounts
                    // compare exactly.
                    b.Property<decimal>("FeeAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // FeeErpReference and NetErpReference are both optional, so either can stay
                    // null independently of the other.
                    b.Property<string>("FeeErpReference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrossAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // A required INTEGER flag; the schema holds no rule tying it to GrossAmount,
                    // FeeAmount or NetAmount.
                    b.Property<bool>("IsBalanced")
                        .HasColumnType("INTEGER");

                    // LastAttemptTimestamp and PostedTimestamp are nullable, so a row can exist
                    // with neither recorded, while CreatedTimestamp is required.
                    b.Property<long?>("LastAttemptTimestamp")
                        .HasColumnType("INTEGER");

                    // No max length, unlike PaymentWorkflow.LastErrorMessage at 2000, so error
                    // text of any size fits.
                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("NetAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("NetErpReference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Code and name are both required, with caps of 100 and 200 characters
                    // respectively.
                    b.Property<string>("PaymentProcessorCode")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentProcessorName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long?>("PostedTimestamp")
                        .HasColumnType("INTEGER");

                    // DateOnly stored as TEXT.
                    b.Property<DateOnly>("ReconDate")
                        .HasColumnType("TEXT");

                    // Required like ReconDate, since DateOnly is a non-nullable value type here.
                    b.Property<DateOnly>("SettlementDate")
                        .HasColumnType("TEXT");

                    // No relationship is declared for SettlementId, so the database does not check
                    // that the referenced settlement exists; only its uniqueness is enforced.
                    b.Property<Guid>("SettlementId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SkipReason")
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    // Required and capped at 20 characters, whereas PaymentWorkflow.Status carries
                    // no length in the model.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // Required, so every posting must carry a transfer reference of up to 200
                    // characters; it is neither indexed nor unique.
                    b.Property<string>("TransferReference")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: one posting per settlement, so posting the same settlement twice is
                    // rejected by the database.
                    b.HasIndex("SettlementId")
                        .IsUnique()
                        .HasDatabaseName("IX_ProcessorSettlementPostings_SettlementId");

                    b.HasIndex("Status")
                        .HasDatabaseName("IX_ProcessorSettlementPostings_Status");

                    b.ToTable("ProcessorSettlementPostings");
                });

            // Error log rows: each ties a required full message and an optional stack trace to a
            // workflow identified by WorkflowId and WorkflowType.
            modelBuilder.Entity("CalvoRia.SharedKernel.Domain.WorkflowErrorLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Required with no max length, while StackTrace below is optional and also
                    // uncapped.
                    b.Property<string>("FullErrorMessage")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StackTrace")
                        .HasColumnType("TEXT");

                    // No relationship is declared for WorkflowId, so the database neither checks
                    // it against PaymentWorkflows nor cascades deletes to these rows.
                    b.Property<Guid>("WorkflowId")
                        .HasColumnType("TEXT");

                    // Required and capped at 50 characters.
                    b.Property<string>("WorkflowType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Neither this index nor the WorkflowId index is unique, so one workflow may
                    // have many error rows.
                    b.HasIndex("OccurredTimestamp")
                        .HasDatabaseName("IX_WorkflowErrorLogs_OccurredTimestamp");

                    b.HasIndex("WorkflowId")
                        .HasDatabaseName("IX_WorkflowErrorLogs_WorkflowId");

                    b.ToTable("WorkflowErrorLogs");
                });

            // Outbox rows: required Content and Type, a required occurrence time, a nullable
            // processing time, a retry count and an optional error of up to 2000 characters.
            modelBuilder.Entity("CalvoRia.SharedKernel.Events.OutboxMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Required with no length cap, so content of any size fits.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredOnUtcTimestamp")
                        .HasColumnType("INTEGER");

                    // Null until the message is processed; the index supports finding unprocessed
                    // messages.
                    b.Property<long?>("ProcessedOnUtcTimestamp")
                        .HasColumnType("INTEGER");

                    // Unlike PaymentWorkflow.RetryCount this has no database default; EF writes
                    // the entity's value on insert, 0 if never set.
                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    // Required and capped at 500 characters.
                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique, so queries that order or filter by occurrence time can use the
                    // index even when several messages share a timestamp.
                    b.HasIndex("OccurredOnUtcTimestamp")
                        .HasDatabaseName("IX_OutboxMessages_OccurredOnUtcTimestamp");

                    b.HasIndex("ProcessedOnUtcTimestamp")
                        .HasDatabaseName("IX_OutboxMessages_ProcessedOnUtcTimestamp");

                    b.ToTable("OutboxMessages");
                });

            // Relationships are declared after all entities so both ends exist in the model.
            modelBuilder.Entity("CalvoRia.Modules.Payments.Domain.PaymentWorkflowHistory", b =>
                {
                    // Deleting a workflow deletes its history rows too; without a navigation
                    // property the link exists only through PaymentWorkflowId.
                    b.HasOne("CalvoRia.Modules.Payments.Domain.PaymentWorkflow", null)
                        .WithMany()
                        .HasForeignKey("PaymentWorkflowId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
