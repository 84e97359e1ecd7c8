/*
 * Maps the statements database in EF Core and stamps audit data on save. OnModelCreating gives
 * each entity its table, lengths, string-stored enums, defaults, indexes and relations. It then
 * adds a soft-delete filter to every entity type deriving from AuditableEntity. SaveChangesAsync
 * fills the created or modified timestamp and user from the current user service, then hands the
 * save to EF Core.
 */
using System.Linq.Expressions;
using CalvoRia.Modules.Statements.Application;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Statements.Infrastructure;

/// <summary>
/// Model for the statements database (workflows, their history and distributions, generation
/// checkpoints, the outbox and the workflow error log). Soft-deleted rows are hidden from ordinary
/// queries.
/// </summary>
public class StatementsDbContext(
    DbContextOptions<StatementsDbContext> options,
    ICurrentUserService currentUserService) : DbContext(options), IStatementDbContext
{
    /// <summary>
    /// The user id is read at each save, so entries are stamped with whoever is current when
    /// SaveChangesAsync runs.
    /// </summary>
    private readonly ICurrentUserService _currentUserService = currentUserService;

    public DbSet<StatementWorkflow> StatementWorkflows => Set<StatementWorkflow>();
    public DbSet<StatementWorkflowHistory> StatementWorkflowHistories => Set<StatementWorkflowHistory>();
    public DbSet<StatementDistribution> StatementDistributions => Set<StatementDistribution>();
    public DbSet<StatementGenerationCheckpoint> StatementGenerationCheckpoints => Set<StatementGenerationCheckpoint>();
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    public DbSet<WorkflowErrorLog> WorkflowErrorLogs => Set<WorkflowErrorLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<StatementWorkflow>(entity =>
        {
            entity.ToTable("StatementWorkflows");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.AccountNumber).IsRequired().HasMaxLength(50);
            // EF Core compares this value on update and delete. A row changed since it was loaded
            // makes the save throw DbUpdateConcurrencyException, and this context itself never
            // changes the value.
            entity.Property(e => e.ConcurrencyToken).IsConcurrencyToken();
            entity.Property(e => e.CurrencyCode).HasMaxLength(10);
            entity.Property(e => e.CustomerName).HasMaxLength(200);
            entity.Property(e => e.LastErrorMessage).HasMaxLength(2000);
            entity.Property(e => e.SoltevikUploadConfirmationId).HasMaxLength(200);
            // Status is stored as the enum member's name, so renaming a member breaks reading rows
            // saved under the old name.
            entity.Property(e => e.Status).IsRequired().HasConversion<string>();
            entity.Property(e => e.RetryCount).HasDefaultValue(0);
            // Version defaults to 1 and is part of the unique index below. A second statement for
            // the same period, account and currency therefore needs a different version.
            entity.Property(e => e.Version).HasDefaultValue(1);
            entity.Property(e => e.OutstandingBalance).HasDefaultValue(0m);
            entity.Property(e => e.CurrentCharges).HasDefaultValue(0m);

            entity.HasIndex(e => e.Status).HasDatabaseName("IX_StatementWorkflows_Status");
            entity.HasIndex(e => e.LastAttemptedAtTimestamp).HasDatabaseName("IX_StatementWorkflows_LastAttemptedAtTimestamp");
            // In SQLite, NULLs are distinct in a unique index, so several rows that differ only by
            // having a null CurrencyCode do not collide.
            entity.HasIndex(e => new { e.PeriodYear, e.PeriodMonth, e.AccountNumber, e.CurrencyCode, e.Version })
                .IsUnique()
                .HasDatabaseName("IX_StatementWorkflows_Period_Account_Currency_Version");
        });

        modelBuilder.Entity<StatementWorkflowHistory>(entity =>
        {
            entity.ToTable("StatementWorkflowHistories");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.JobName).IsRequired().HasMaxLength(200);
            entity.Property(e => e.Message).IsRequired().HasMaxLength(2000);
            entity.Property(e => e.OldStatus).HasConversion<string>();
            // NewStatus is required while OldStatus is not, so a history row may have no starting
            // status.
            entity.Property(e => e.NewStatus).IsRequired().HasConversion<string>();

            entity.HasIndex(e => e.StatementWorkflowId).HasDatabaseName("IX_StatementWorkflowHistories_StatementWorkflowId");
            entity.HasIndex(e => e.TimestampMs).HasDatabaseName("IX_StatementWorkflowHistories_TimestampMs");
            entity.HasIndex(e => e.IsError).HasDatabaseName("IX_StatementWorkflowHistories_IsError");
            // Restrict blocks hard-deleting a workflow that still has history rows. Soft deletion
            // only sets a column and is unaffected.
            entity.HasOne<StatementWorkflow>().WithMany().HasForeignKey(e => e.StatementWorkflowId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<StatementDistribution>(entity =>
        {
            entity.ToTable("StatementDistributions");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Channel).IsRequired().HasConversion<string>();
            entity.Property(e => e.Status).IsRequired().HasConversion<string>();
            entity.Property(e => e.ErrorMessage).HasMaxLength(2000);
            entity.Property(e => e.ReferenceId).HasMaxLength(500);
            entity.Property(e => e.ViewLink).HasMaxLength(2000);
            entity.Property(e => e.RetryCount).HasDefaultValue(0);

            entity.HasIndex(e => e.Channel).HasDatabaseName("IX_StatementDistributions_Channel");
            entity.HasIndex(e => e.StatementWorkflowId).HasDatabaseName("IX_StatementDistributions_StatementWorkflowId");
            entity.HasIndex(e => e.Status).HasDatabaseName("IX_StatementDistributions_Status");
            // At most one distribution per workflow and channel.
            entity.HasIndex(e => new { e.StatementWorkflowId, e.Channel })
                .IsUnique()
                .HasDatabaseName("IX_StatementDistributions_WorkflowId_Channel");
            entity.HasOne(e => e.StatementWorkflow).WithMany().HasForeignKey(e => e.StatementWorkflowId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<StatementGenerationCheckpoint>(entity =>
        {
            entity.ToTable("StatementGenerationCheckpoints");
            entity.HasKey(e => e.Id);
            // A pass run for all currencies writes a null currency into its checkpoint, which this
            // setting permits.
            entity.Property(e => e.Currency).IsRequired(false);
            // There is one checkpoint per period whatever its currency, so a pass for one currency
            // reuses the row left by another instead of adding a second.
            entity.HasIndex(e => new { e.PeriodYear, e.PeriodMonth })
                .IsUnique()
                .HasDatabaseName("IX_StatementGenerationCheckpoints_Period");
        });

        modelBuilder.Entity<OutboxMessage>(entity =>
        {
            entity.ToTable("OutboxMessages");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Type).IsRequired().HasMaxLength(500);
            entity.Property(e => e.Content).IsRequired();
            entity.Property(e => e.Error).HasMaxLength(2000);
            entity.HasIndex(e => e.OccurredOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_OccurredOnUtcTimestamp");
            entity.HasIndex(e => e.ProcessedOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_ProcessedOnUtcTimestamp");
        });

        modelBuilder.Entity<WorkflowErrorLog>(entity =>
        {
            entity.ToTable("WorkflowErrorLogs");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.WorkflowType).IsRequired().HasMaxLength(50);
            entity.Property(e => e.FullErrorMessage).IsRequired();
            entity.HasIndex(e => e.WorkflowId).HasDatabaseName("IX_WorkflowErrorLogs_WorkflowId");
            entity.HasIndex(e => e.OccurredTimestamp).HasDatabaseName("IX_WorkflowErrorLogs_OccurredTimestamp");
        });

        // Soft-deleted rows (DeletedTimestamp set) are hidden unless a query ignores the filters.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Entity types that do not derive from AuditableEntity get no filter and return every
            // row.
            if (!typeof(AuditableEntity).IsAssignableFrom(entityType.ClrType))
                continue;
            // Builds e => e.DeletedTimestamp == null for each type separately, because
            // HasQueryFilter needs a lambda typed to that entity.
            var parameter = Expression.Parameter(entityType.ClrType, "e");
            // The null constant is typed long? so Expression.Equal finds matching operand types.
            var isLive = Expression.Equal(
                Expression.Property(parameter, nameof(AuditableEntity.DeletedTimestamp)),
                Expression.Constant(null, typeof(long?)));
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(Expression.Lambda(isLive, parameter));
        }
    }

    /// <summary>
    /// Stamps audit fields on added and modified auditable entities; every entity in one save gets
    /// the same timestamp.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        var utcNowTs = DateTimeExtensions.UtcNowMilliseconds();
        // Only Added and Modified entries are touched; Deleted and Unchanged entries keep their
        // audit fields as they are.
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Modified:
                    // An update leaves the Created fields alone, and an insert sets only the
                    // Created fields, so LastModified keeps its default until the first update.
                    entry.Entity.LastModifiedTimestamp = utcNowTs;
                    entry.Entity.LastModifiedBy = _currentUserService.UserId;
                    break;
                case EntityState.Added:
                    entry.Entity.CreatedTimestamp = utcNowTs;
                    entry.Entity.CreatedBy = _currentUserService.UserId;
                    break;
            }
        }

        return await base.SaveChangesAsync(cancellationToken);
    }
}
