/*
 * Maps payslip workflows and their history rows to SQLite tables, with the serialized payload
 * column passed through a converter built from the injected data protector. After the two entity
 * setups, three passes over the model's entity types add rules by base type: database-generated
 * ids, required audit columns, and a soft-delete query filter. Those passes only see types already
 * in the model, so they must run after the entity configurations. The SaveChangesAsync override
 * stamps created and modified audit fields with one shared clock reading and the current user's id
 * before writing.
 */
using System.Linq.Expressions;
using CalvoRia.Modules.Payslips.Application;
using CalvoRia.Modules.Payslips.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CalvoRia.Modules.Payslips.Infrastructure;

public class PayslipsDbContext(
    DbContextOptions<PayslipsDbContext> options,
    ICurrentUserService currentUserService,
    IPayslipDataProtector dataProtector) : DbContext(options), IPayslipDbContext
{
    /// <summary>
    /// Kept as fields so OnModelCreating and SaveChangesAsync can use them after construction.
    /// </summary>
    private readonly ICurrentUserService _currentUserService = currentUserService;
    private readonly IPayslipDataProtector _dataProtector = dataProtector;

    public DbSet<PayslipWorkflow> PayslipWorkflows => Set<PayslipWorkflow>();
    public DbSet<PayslipWorkflowHistory> PayslipWorkflowHistories => Set<PayslipWorkflowHistory>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<PayslipWorkflow>(entity =>
        {
            entity.ToTable("PayslipWorkflows");
            entity.HasKey(e => e.Id);

            entity.Property(e => e.EmployeeCode).IsRequired().HasMaxLength(50);
            entity.Property(e => e.EmployeeName).IsRequired().HasMaxLength(200);
            // Values pass through this converter when they are read and written, so the column can
            // hold payload in both plaintext and encrypted forms.
            entity.Property(e => e.PayslipDataJson)
                .HasColumnType("TEXT")
                .HasConversion(PayslipDataCipher.Converter(_dataProtector));
            entity.Property(e => e.Status)
                .IsRequired()
                .HasConversion<string>()
                .HasMaxLength(50);
            entity.Property(e => e.LastErrorMessage).HasMaxLength(2000);
            entity.Property(e => e.ConcurrencyToken).IsRequired().IsConcurrencyToken();
            entity.Property(e => e.RetryCount).HasDefaultValue(0);
            entity.Property(e => e.LastAttemptedAtTimestamp).IsRequired();
            // Only the millisecond timestamp is stored; LastAttemptedAt is left out of the table.
            entity.Ignore(e => e.LastAttemptedAt);

            entity.HasIndex(e => new { e.Status, e.PeriodYear, e.PeriodMonth });
            entity.HasIndex(e => e.EmployeeCode);

            // Deleting a workflow row also deletes all its history rows.
            entity.HasMany<PayslipWorkflowHistory>().WithOne().HasForeignKey(h => h.PayslipWorkflowId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PayslipWorkflowHistory>(entity =>
        {
            entity.ToTable("PayslipWorkflowHistories");
            entity.HasKey(e => e.Id);

            entity.Property(e => e.JobName).IsRequired().HasMaxLength(200);
            entity.Property(e => e.Message).IsRequired().HasMaxLength(2000);
            entity.Property(e => e.TimestampMs).IsRequired();
            // Only TimestampMs is stored; Timestamp is left out of the table.
            entity.Ignore(e => e.Timestamp);
            entity.Property(e => e.OldStatus).HasConversion<string>();
            entity.Property(e => e.NewStatus).HasConversion<string>();

            entity.HasIndex(e => e.PayslipWorkflowId);
            entity.HasIndex(e => e.TimestampMs);
            entity.HasIndex(e => e.IsError);
        });

        ConfigureGuidGeneration(modelBuilder);
        ConfigureAuditableEntities(modelBuilder);
        ConfigureSoftDelete(modelBuilder);
    }

    static void ConfigureGuidGeneration(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Matches BaseEntity and all types derived from it.
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType)
                    .Property(nameof(BaseEntity.Id))
                    .ValueGeneratedOnAdd();
            }
        }
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Every entry in one save shares this value, so three rows added together get the same
        // CreatedTimestamp.
        var utcNowTs = DateTimeExtensions.UtcNowMilliseconds();
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>())
        {
            // Deleted and unchanged entries are left as they are; soft-delete fields are not set
            // here.
            switch (entry.State)
            {
                case EntityState.Modified:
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

    static void ConfigureAuditableEntities(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(AuditableEntity).IsAssignableFrom(entityType.ClrType))
            {
                // Properties are named by string because the CLR type is known only at runtime;
                // the plain date properties are ignored so that only the timestamp columns are
                // mapped.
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

    static void ConfigureSoftDelete(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(ISoftDeletable).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType).Ignore(nameof(ISoftDeletable.IsDeleted));

                // Builds the filter e => e.DeletedTimestamp == null by hand, since a typed lambda
                // cannot be written for a type found at runtime. The null constant is typed long?,
                // so DeletedTimestamp must be long? or Expression.Equal throws while the model is
                // built.
                var parameter = Expression.Parameter(entityType.ClrType, "e");
                var deletedTimestampProperty = Expression.Property(parameter, nameof(ISoftDeletable.DeletedTimestamp));
                var nullConstant = Expression.Constant(null, typeof(long?));
                var equalExpression = Expression.Equal(deletedTimestampProperty, nullConstant);
                var lambda = Expression.Lambda(equalExpression, parameter);

                // Every query on these types then skips rows with a deletion timestamp unless it
                // calls IgnoreQueryFilters.
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(lambda);
            }
        }
    }
}
