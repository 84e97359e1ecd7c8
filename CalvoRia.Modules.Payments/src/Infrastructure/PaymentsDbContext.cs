/*
 * The Payments module's EF Core context exposes six sets through the IPaymentDbContext and
 * IProcessorSettlementDbContext contracts, maps their tables, lengths, decimal precisions,
 * string-stored enums and indexes, and stamps changed workflows on save. Handlers load workflows
 * and cursors through these sets, change them, then call SaveChangesAsync. That call moves each
 * modified workflow's concurrency token on before the base save writes anything.
 */
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Payments.Infrastructure;

/// <summary>The Payments module's SQLite store (payments.db); the model matches Migrations/PaymentsDbContextModelSnapshot.</summary>
public class PaymentsDbContext(DbContextOptions<PaymentsDbContext> options)
    : DbContext(options), IPaymentDbContext, IProcessorSettlementDbContext
{
    /// <summary>
    /// Each set property returns Set&lt;T&gt;() on every access, so no field backs it and all of
    /// them share this context's change tracker.
    /// </summary>
    public DbSet<PaymentWorkflow> PaymentWorkflows => Set<PaymentWorkflow>();
    public DbSet<PaymentWorkflowHistory> PaymentWorkflowHistories => Set<PaymentWorkflowHistory>();
    public DbSet<JobConfiguration> JobConfigurations => Set<JobConfiguration>();
    public DbSet<ProcessorSettlementPosting> ProcessorSettlementPostings => Set<ProcessorSettlementPosting>();
    public DbSet<WorkflowErrorLog> WorkflowErrorLogs => Set<WorkflowErrorLog>();
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();

    /// <summary>Stamps modified workflows and moves their concurrency token on.</summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Only workflows in the Modified state are stamped. Added workflows keep the values they
        // were created with, and JobConfiguration rows are not touched here, which is why the
        // reversal handler raises its cursor's token itself.
        foreach (var entry in ChangeTracker.Entries<PaymentWorkflow>().Where(e => e.State == EntityState.Modified))
        {
            entry.Entity.LastModifiedTimestamp = DateTimeExtensions.UtcNowMilliseconds();
            // EF writes the raised token but compares the originally loaded value in the UPDATE's
            // WHERE clause. A row saved by someone else since it was loaded therefore matches
            // nothing and raises a concurrency exception instead of being overwritten.
            entry.Entity.ConcurrencyToken++;
        }

        // The stamping must come before this call, because the base save decides which values to
        // write when it starts.
        return base.SaveChangesAsync(cancellationToken);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<JobConfiguration>(b =>
        {
            b.ToTable("JobConfigurations");
            b.Property(e => e.ConcurrencyToken).IsConcurrencyToken();
            b.Property(e => e.Key).IsRequired().HasMaxLength(200);
            b.Property(e => e.Value).HasMaxLength(2000);
            // One row per key, so each cursor such as the reversal handler's is a single row;
            // adding a second row for an existing key fails on save.
            b.HasIndex(e => e.Key).IsUnique().HasDatabaseName("IX_JobConfigurations_Key");
        });

        modelBuilder.Entity<PaymentWorkflow>(b =>
        {
            b.ToTable("PaymentWorkflows");
            b.Property(e => e.AccountNumber).HasMaxLength(100);
            // Amount is declared with 18 digits, 4 after the point, the same as ErpBookedAmount
            // and as the migration that moved Amount from REAL to TEXT.
            b.Property(e => e.Amount).HasPrecision(18, 4);
            b.Property(e => e.ConcurrencyToken).IsConcurrencyToken();
            b.Property(e => e.Currency).HasMaxLength(10);
            b.Property(e => e.ErpBookedAmount).HasPrecision(18, 4);
            b.Property(e => e.ErpBookedCurrency).HasMaxLength(3);
            // The exchange rate is given 12 decimal places, against 4 for the amounts.
            b.Property(e => e.ErpExchangeRate).HasPrecision(28, 12);
            b.Property(e => e.ErpTransactionId).HasMaxLength(100);
            b.Property(e => e.LastErrorMessage).HasMaxLength(2000);
            b.Property(e => e.QrCodeUrl).HasMaxLength(1000);
            b.Property(e => e.RetryCount).HasDefaultValue(0);
            // The status is stored as its enum member name, so status filters such as the payment
            // processor's compare text. Renaming a member would leave existing rows holding the
            // old name.
            b.Property(e => e.Status).IsRequired().HasConversion<string>();
            b.Property(e => e.SoltevikPaymentId).IsRequired().HasMaxLength(100);
            b.Property(e => e.VerificationCode).HasMaxLength(500);
            b.HasIndex(e => e.AccountNumber).HasDatabaseName("IX_PaymentWorkflows_AccountNumber");
            b.HasIndex(e => e.ErpTransactionId).HasDatabaseName("IX_PaymentWorkflows_ErpTransactionId");
            // This index serves the payment processor's ordering of due workflows by their last
            // attempt.
            b.HasIndex(e => e.LastAttemptedAtTimestamp).HasDatabaseName("IX_PaymentWorkflows_LastAttemptedAtTimestamp");
            b.HasIndex(e => e.Status).HasDatabaseName("IX_PaymentWorkflows_Status");
            // A Soltevik payment id can belong to only one workflow; inserting the same payment
            // twice fails on save.
            b.HasIndex(e => e.SoltevikPaymentId).IsUnique().HasDatabaseName("IX_PaymentWorkflows_SoltevikPaymentId");
            b.HasIndex(e => e.VerificationCode).HasDatabaseName("IX_PaymentWorkflows_VerificationCode");
        });

        modelBuilder.Entity<PaymentWorkflowHistory>(b =>
        {
            b.ToTable("PaymentWorkflowHistories");
            b.Property(e => e.JobName).IsRequired().HasMaxLength(200);
            b.Property(e => e.Message).IsRequired().HasMaxLength(2000);
            b.Property(e => e.NewStatus).IsRequired().HasConversion<string>();
            b.Property(e => e.OldStatus).HasConversion<string>();
            b.HasIndex(e => e.IsError).HasDatabaseName("IX_PaymentWorkflowHistories_IsError");
            b.HasIndex(e => e.PaymentWorkflowId).HasDatabaseName("IX_PaymentWorkflowHistories_PaymentWorkflowId");
            b.HasIndex(e => e.TimestampMs).HasDatabaseName("IX_PaymentWorkflowHistories_TimestampMs");
            // History rows have no navigation property; deleting a workflow deletes its history
            // with it, and every history row must name a workflow.
            b.HasOne<PaymentWorkflow>().WithMany().HasForeignKey(e => e.PaymentWorkflowId).OnDelete(DeleteBehavior.Cascade).IsRequired();
        });

        modelBuilder.Entity<ProcessorSettlementPosting>(b =>
        {
            b.ToTable("ProcessorSettlementPostings");
            b.Property(e => e.CreditedAccountMasked).HasMaxLength(64);
            b.Property(e => e.Currency).IsRequired().HasMaxLength(3);
            b.Property(e => e.FeeAmount).HasPrecision(18, 4);
            b.Property(e => e.GrossAmount).HasPrecision(18, 4);
            b.Property(e => e.NetAmount).HasPrecision(18, 4);
            b.Property(e => e.FeeErpReference).HasMaxLength(100);
            b.Property(e => e.NetErpReference).HasMaxLength(100);
            b.Property(e => e.PaymentProcessorCode).IsRequired().HasMaxLength(100);
            b.Property(e => e.PaymentProcessorName).IsRequired().HasMaxLength(200);
            b.Property(e => e.SkipReason).HasMaxLength(30);
            b.Property(e => e.Status).IsRequired().HasMaxLength(20).HasConversion<string>();
            b.Property(e => e.TransferReference).IsRequired().HasMaxLength(200);
            // Each SettlementId can be recorded once, so a settlement fetched again cannot get a
            // second posting row.
            b.HasIndex(e => e.SettlementId).IsUnique().HasDatabaseName("IX_ProcessorSettlementPostings_SettlementId");
            b.HasIndex(e => e.Status).HasDatabaseName("IX_ProcessorSettlementPostings_Status");
        });

        modelBuilder.Entity<WorkflowErrorLog>(b =>
        {
            b.ToTable("WorkflowErrorLogs");
            b.Property(e => e.FullErrorMessage).IsRequired();
            b.Property(e => e.WorkflowType).IsRequired().HasMaxLength(50);
            b.HasIndex(e => e.OccurredTimestamp).HasDatabaseName("IX_WorkflowErrorLogs_OccurredTimestamp");
            b.HasIndex(e => e.WorkflowId).HasDatabaseName("IX_WorkflowErrorLogs_WorkflowId");
        });

        modelBuilder.Entity<OutboxMessage>(b =>
        {
            b.ToTable("OutboxMessages");
            b.Property(e => e.Content).IsRequired();
            b.Property(e => e.Error).HasMaxLength(2000);
            b.Property(e => e.Type).IsRequired().HasMaxLength(500);
            b.HasIndex(e => e.OccurredOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_OccurredOnUtcTimestamp");
            b.HasIndex(e => e.ProcessedOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_ProcessedOnUtcTimestamp");
        });
    }
}
