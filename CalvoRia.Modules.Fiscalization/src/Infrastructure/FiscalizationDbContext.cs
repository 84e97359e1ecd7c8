/*
 * An Entity Framework Core context that maps the fiscalization module's six entity sets to tables
 * and configures their columns, keys and indexes. OnModelCreating first configures each entity
 * type explicitly, then makes three passes over every registered type: one for Id generation, one
 * for audit columns and one adding a soft-delete query filter. Those passes see only types already
 * in the model, which is why they run after the per-entity methods. On save, SaveChangesAsync
 * stamps creation and modification fields on auditable entries with one millisecond timestamp and
 * the current user's id.
 */
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Fiscalization.Infrastructure;

public class FiscalizationDbContext : DbContext, IFiscalizationDbContext
{
    /// <summary>
    /// Read only in SaveChangesAsync to fill CreatedBy and LastModifiedBy.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    public FiscalizationDbContext(DbContextOptions<FiscalizationDbContext> options, ICurrentUserService currentUserService) : base(options)
    {
        _currentUserService = currentUserService;
    }

    public DbSet<FiscalDayWorkflow> FiscalDayWorkflows => Set<FiscalDayWorkflow>();
    public DbSet<FiscalDayWorkflowHistory> FiscalDayWorkflowHistories => Set<FiscalDayWorkflowHistory>();
    public DbSet<FiscalizedTransactionHistory> FiscalizedTransactionHistories => Set<FiscalizedTransactionHistory>();
    public DbSet<ServiceTaxObservation> ServiceTaxObservations => Set<ServiceTaxObservation>();
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    public DbSet<WorkflowErrorLog> WorkflowErrorLogs => Set<WorkflowErrorLog>();

    /// <summary>
    /// Order matters: the convention passes near the end enumerate GetEntityTypes, so they must
    /// follow the explicit configurations that register each entity type.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        ConfigureFiscalDayWorkflow(modelBuilder);
        ConfigureFiscalDayWorkflowHistory(modelBuilder);
        ConfigureFiscalizedTransactionHistory(modelBuilder);
        ConfigureServiceTaxObservation(modelBuilder);
        ConfigureOutboxMessage(modelBuilder);
        ConfigureWorkflowErrorLog(modelBuilder);
        ConfigureGuidGeneration(modelBuilder);
        ConfigureAuditableEntities(modelBuilder);
        ConfigureSoftDelete(modelBuilder);
    }

    private static void ConfigureFiscalDayWorkflow(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<FiscalDayWorkflow>();
        entity.ToTable("FiscalDayWorkflows");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.FiscalDate).IsRequired();
        // Status is stored as its string form, so renaming one of its values changes what is
        // written and stops existing rows from reading back.
        entity.Property(e => e.Status).IsRequired().HasConversion<string>();
        entity.Property(e => e.DeviceId).HasMaxLength(100).IsRequired(false);
        entity.Property(e => e.FdmsDayId).HasMaxLength(200).IsRequired(false);
        entity.Property(e => e.LastErrorMessage).HasMaxLength(2000);
        entity.Property(e => e.ClosureReportJson).HasColumnType("TEXT");
        entity.Property(e => e.RetryCount).HasDefaultValue(0);
        // EF adds the original token value to the WHERE clause of UPDATE and DELETE. If another
        // writer changed the row, zero rows match and the save fails with a concurrency exception
        // instead of overwriting that change.
        entity.Property(e => e.ConcurrencyToken).IsRequired().IsConcurrencyToken();
        entity.Property(e => e.TransactionCount).HasDefaultValue(0);
        entity.Property(e => e.TotalAmount).HasColumnType("decimal(18,2)").HasDefaultValue(0);
        entity.Property(e => e.TotalVat).HasColumnType("decimal(18,2)").HasDefaultValue(0);
        // OpenedAt and ClosedAt get no columns, so they are never loaded from or saved to the
        // table.
        entity.Ignore(e => e.OpenedAt);
        entity.Ignore(e => e.ClosedAt);
        // Unique, so the database allows at most one workflow row per fiscal date. A second insert
        // for the same date fails on save.
        entity.HasIndex(e => e.FiscalDate).IsUnique().HasDatabaseName("IX_FiscalDayWorkflows_FiscalDate");
        entity.HasIndex(e => e.Status).HasDatabaseName("IX_FiscalDayWorkflows_Status");
        entity.HasIndex(e => e.FdmsDayId).HasDatabaseName("IX_FiscalDayWorkflows_FdmsDayId");
    }

    private static void ConfigureFiscalDayWorkflowHistory(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<FiscalDayWorkflowHistory>();
        entity.ToTable("FiscalDayWorkflowHistories");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.FiscalDayWorkflowId).IsRequired();
        entity.Property(e => e.TimestampMs).IsRequired();
        entity.Ignore(e => e.Timestamp);
        entity.Property(e => e.Operation).IsRequired().HasMaxLength(100);
        entity.Property(e => e.IsError).IsRequired();
        entity.Property(e => e.Message).HasMaxLength(2000);
        // OldStatus is left without IsRequired, unlike NewStatus, so a history entry can record a
        // transition with no previous status.
        entity.Property(e => e.OldStatus).HasConversion<string>();
        entity.Property(e => e.NewStatus).IsRequired().HasConversion<string>();
        entity.HasIndex(e => e.FiscalDayWorkflowId).HasDatabaseName("IX_FiscalDayWorkflowHistories_FiscalDayWorkflowId");
        entity.HasIndex(e => e.TimestampMs).HasDatabaseName("IX_FiscalDayWorkflowHistories_TimestampMs");
        entity.HasIndex(e => e.IsError).HasDatabaseName("IX_FiscalDayWorkflowHistories_IsError");
        // WithMany() has no collection on the workflow side. Cascade means deleting a workflow row
        // also deletes its history rows.
        entity.HasOne(h => h.FiscalDayWorkflow).WithMany().HasForeignKey(h => h.FiscalDayWorkflowId).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureServiceTaxObservation(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ServiceTaxObservation>();
        entity.ToTable("ServiceTaxObservations");
        entity.HasKey(e => e.Id);

        entity.Property(e => e.ServiceCode)
            .IsRequired()
            .HasMaxLength(200);
        // Unique, so each service code has one observation row. Repeated sightings must update
        // that row, for example through OccurrenceCount and LastSeenTimestamp, because a second
        // insert fails.
        entity.HasIndex(e => e.ServiceCode).IsUnique();

        entity.Property(e => e.Description).HasMaxLength(500).IsRequired(false);
        entity.Property(e => e.LastResolvedTaxName).HasMaxLength(200);
        entity.Property(e => e.LastResolvedTaxId);
        entity.Property(e => e.LastResolvedVia).HasConversion<string>().HasMaxLength(50);
        // Precision 18 with scale 4 keeps four decimal places for the declared rate, against two
        // for the workflow money totals.
        entity.Property(e => e.LastDeclaredRate).HasPrecision(18, 4);

        entity.Property(e => e.OccurrenceCount).IsRequired();
        entity.Property(e => e.FirstSeenTimestamp).IsRequired();
        entity.Property(e => e.LastSeenTimestamp).IsRequired();

        entity.Ignore(e => e.FirstSeen);
        entity.Ignore(e => e.LastSeen);
        // FirstSeen, LastSeen and NeedsMapping are not persisted. Only the two timestamp columns
        // are stored.
        entity.Ignore(e => e.NeedsMapping);
    }

    private static void ConfigureFiscalizedTransactionHistory(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<FiscalizedTransactionHistory>();
        entity.ToTable("FiscalizedTransactionHistories");
        entity.HasKey(e => e.Id);
        
        entity.Property(e => e.TransactionId).IsRequired().HasMaxLength(500);
        
        entity.Property(e => e.QrCodeUrl).IsRequired().HasMaxLength(1000);
        entity.Property(e => e.VerificationCode).IsRequired().HasMaxLength(500);
        
        entity.Property(e => e.FiscalizedAtTimestamp).IsRequired();
        entity.Ignore(e => e.FiscalizedAt);
        entity.Property(e => e.ReceiptCounter).IsRequired();
        entity.Property(e => e.GlobalReceiptNumber).IsRequired();
        entity.Property(e => e.FiscalDate).IsRequired();
        
        entity.Property(e => e.TaxResolutionSummary).HasMaxLength(2000).IsRequired(false);
        entity.Property(e => e.SignedReceiptJson).IsRequired(false);

        // Unique, so a transaction id can be recorded as fiscalized only once. Inserting it again
        // fails on save.
        entity.HasIndex(e => e.TransactionId).IsUnique().HasDatabaseName("UX_FiscalizedTransactionHistories_TransactionId");
        entity.HasIndex(e => e.FiscalDate).HasDatabaseName("IX_FiscalizedTransactionHistories_FiscalDate");
        entity.HasIndex(e => e.FiscalizedAtTimestamp).HasDatabaseName("IX_FiscalizedTransactionHistories_FiscalizedAtTimestamp");
    }

    private static void ConfigureWorkflowErrorLog(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<WorkflowErrorLog>();
        entity.ToTable("WorkflowErrorLogs");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.WorkflowId).IsRequired();
        entity.Property(e => e.WorkflowType).IsRequired().HasMaxLength(50);
        // TEXT, unlike the 2000-character limits elsewhere, puts no length cap on the full error
        // message or the stack trace.
        entity.Property(e => e.FullErrorMessage).IsRequired().HasColumnType("TEXT");
        entity.Property(e => e.StackTrace).HasColumnType("TEXT");
        entity.Property(e => e.OccurredTimestamp).IsRequired();
        entity.HasIndex(e => e.WorkflowId).HasDatabaseName("IX_WorkflowErrorLogs_WorkflowId");
        entity.HasIndex(e => e.OccurredTimestamp).HasDatabaseName("IX_WorkflowErrorLogs_OccurredTimestamp");
    }

    private static void ConfigureOutboxMessage(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<OutboxMessage>();
        entity.ToTable("OutboxMessages");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.Type).IsRequired().HasMaxLength(500);
        entity.Property(e => e.Content).IsRequired().HasColumnType("TEXT");
        entity.Property(e => e.OccurredOnUtcTimestamp).IsRequired();
        entity.Property(e => e.ProcessedOnUtcTimestamp);
        entity.Property(e => e.Error).HasMaxLength(2000);
        // This index covers filtering and ordering outbox rows by processed time. IsProcessed is
        // ignored below, so queries must use the stored timestamp column and not that property.
        entity.HasIndex(e => e.ProcessedOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_ProcessedOnUtcTimestamp");
        entity.HasIndex(e => e.OccurredOnUtcTimestamp).HasDatabaseName("IX_OutboxMessages_OccurredOnUtcTimestamp");
        entity.Ignore(e => e.IsProcessed);
        entity.Ignore(e => e.OccurredOnUtc);
        entity.Ignore(e => e.ProcessedOnUtc);
    }

    /// <summary>
    /// For every entity type deriving from BaseEntity, the "Id" property is set to get a generated
    /// value when added. The name is a string, so a type without an Id property makes model
    /// building throw.
    /// </summary>
    private static void ConfigureGuidGeneration(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType).Property("Id").ValueGeneratedOnAdd();
            }
        }
    }

    /// <summary>
    /// Audit columns are configured by string name on every AuditableEntity subtype. Renaming a
    /// property on the base class breaks model building at startup, not at compile time. Created,
    /// LastModified and Deleted get no columns, so only the timestamp and user columns are stored.
    /// </summary>
    private static void ConfigureAuditableEntities(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(AuditableEntity).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType).Property("CreatedTimestamp").IsRequired();
                modelBuilder.Entity(entityType.ClrType).Property("CreatedBy").IsRequired();
                modelBuilder.Entity(entityType.ClrType).Property("LastModifiedTimestamp");
                modelBuilder.Entity(entityType.ClrType).Property("LastModifiedBy");
                modelBuilder.Entity(entityType.ClrType).Property("DeletedTimestamp");
                modelBuilder.Entity(entityType.ClrType).Property("DeletedBy");

                modelBuilder.Entity(entityType.ClrType).Ignore("Created");
                modelBuilder.Entity(entityType.ClrType).Ignore("LastModified");
                modelBuilder.Entity(entityType.ClrType).Ignore("Deleted");
            }
        }
    }

    /// <summary>
    /// HasQueryFilter needs a lambda typed to each entity's own CLR type, so e =&gt;
    /// e.DeletedTimestamp == null is built per type from expression trees. Queries on these
    /// entities then skip rows whose DeletedTimestamp is set, unless the query calls
    /// IgnoreQueryFilters.
    /// </summary>
    private static void ConfigureSoftDelete(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(ISoftDeletable).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType).Ignore("IsDeleted");
                var parameter = System.Linq.Expressions.Expression.Parameter(entityType.ClrType, "e");
                var property = System.Linq.Expressions.Expression.Property(parameter, "DeletedTimestamp");
                // Expression.Constant(null, type) throws for a non-nullable value type, so
                // DeletedTimestamp must be nullable on every ISoftDeletable entity.
                var nullCheck = System.Linq.Expressions.Expression.Constant(null, property.Type);
                var expression = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.Equal(property, nullCheck), parameter);
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(expression);
            }
        }
    }

    /// <summary>
    /// Stamping happens only in this overload. The method then defers to the base save.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Taken once before the loop, so every entry in one save gets the same value. For example,
        // a new workflow and a history row saved together share the same CreatedTimestamp.
        var currentUtcTimestamp = DateTimeExtensions.UtcNowMilliseconds();
        var currentUserId = _currentUserService.UserId;

        // Only entries whose entity derives from AuditableEntity are visited. With automatic
        // change detection on, Entries runs DetectChanges first, so property edits on tracked
        // entities already show as Modified here.
        var entries = ChangeTracker.Entries<AuditableEntity>();
        foreach (var entry in entries)
        {
            // Deleted and Unchanged entries fall through untouched. A Deleted entry is removed as
            // usual, and the DeletedTimestamp the soft-delete filter reads is not set here.
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedTimestamp = currentUtcTimestamp;
                    entry.Entity.CreatedBy = currentUserId;
                    break;
                // An update sets only the LastModified pair and leaves CreatedTimestamp and
                // CreatedBy as loaded. An insert sets only the Created pair.
                case EntityState.Modified:
                    entry.Entity.LastModifiedTimestamp = currentUtcTimestamp;
                    entry.Entity.LastModifiedBy = currentUserId;
                    break;
            }
        }
        return await base.SaveChangesAsync(cancellationToken);
    }
}
