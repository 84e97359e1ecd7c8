using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CalvoRia.SharedKernel.Infrastructure.Persistence;

/// <summary>
/// Entity Framework Core database context for channel settings operations in distribution workflows.
/// Manages all persistent channel settings entities and provides audit tracking for all modifications.
/// </summary>
public class ChannelSettingsDbContext : DbContext
{
    private readonly ICurrentUserService _currentUserService;

    public ChannelSettingsDbContext(
        DbContextOptions<ChannelSettingsDbContext> options,
        ICurrentUserService currentUserService)
        : base(options)
    {
        // Read at save time to stamp CreatedBy and LastModifiedBy.
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Channel settings - global distribution channel configurations.
    /// </summary>
    public DbSet<DistributionChannelSettings> ChannelSettings => Set<DistributionChannelSettings>();

    /// <summary>
    /// EF Core model configuration — defines schema for channel settings relational database.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // The three loops below only see entity types already in the model when they run, so
        // entity configuration comes first. A type added after them gets no Id generation, audit
        // columns or soft-delete filter.
        ConfigureChannelSettings(modelBuilder);
        ConfigureGuidGeneration(modelBuilder);
        ConfigureAuditableEntities(modelBuilder);
        ConfigureSoftDelete(modelBuilder);
    }

    // ---------------------------------------------------------------------------
    // Entity-specific configuration
    // ---------------------------------------------------------------------------

    private static void ConfigureChannelSettings(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<DistributionChannelSettings>();
        entity.ToTable("ChannelSettings");
        entity.HasKey(e => e.Id);

        entity.Property(e => e.AccountNumber)
            .HasMaxLength(100);

        entity.Property(e => e.Channel)
            .IsRequired()
            .HasMaxLength(50);

        entity.Property(e => e.IsEnabled)
            .IsRequired();

        entity.Property(e => e.Priority)
            .IsRequired();

        entity.Property(e => e.MaxRetryAttempts)
            .IsRequired();

        entity.Property(e => e.EmailAddress)
            .HasMaxLength(500);

        entity.Property(e => e.MobileNumber)
            .HasMaxLength(50);

        entity.Property(e => e.CustomerName)
            .HasMaxLength(200);

        entity.Property(e => e.ChannelConfigJson)
            .HasColumnType("TEXT");

        // IsGlobalDefault is a computed property only
        // Not mapped in EF Core
        entity.Ignore(e => e.IsGlobalDefault);

        // Unique constraint: one channel per account per channel type (handles global defaults too)
        entity.HasIndex(e => new { e.AccountNumber, e.Channel })
            .IsUnique()
            .HasDatabaseName("IX_ChannelSettings_AccountNumber_Channel");

        // Index for fast channel lookup by account number
        entity.HasIndex(e => e.AccountNumber)
            .HasDatabaseName("IX_ChannelSettings_AccountNumber");

        // Index for fast global default lookup by channel type
        entity.HasIndex(e => e.Channel)
            .HasDatabaseName("IX_ChannelSettings_Channel");
    }

    /// <summary>
    /// Configures value generation for Guid id
    /// </summary>
    private static void ConfigureGuidGeneration(ModelBuilder modelBuilder)
    {
        var entityTypes = modelBuilder.Model.GetEntityTypes()
            .Where(e => typeof(BaseEntity).IsAssignableFrom(e.ClrType));

        foreach (var entityType in entityTypes)
        {
            // The property is named by string, so every BaseEntity type must expose a property
            // called Id.
            modelBuilder.Entity(entityType.ClrType)
                .Property("Id")
                .ValueGeneratedOnAdd();
        }
    }

    /// <summary>
    /// Configures AuditableEntity timestamps
    /// </summary>
    private static void ConfigureAuditableEntities(ModelBuilder modelBuilder)
    {
        var entityTypes = modelBuilder.Model.GetEntityTypes()
            .Where(e => typeof(AuditableEntity).IsAssignableFrom(e.ClrType));

        foreach (var entityType in entityTypes)
        {
            // Audit columns are named by string and must match the AuditableEntity property names.
            modelBuilder.Entity(entityType.ClrType)
                .Property("CreatedTimestamp")
                .IsRequired();

            modelBuilder.Entity(entityType.ClrType)
                .Property("CreatedBy")
                .IsRequired();

            modelBuilder.Entity(entityType.ClrType)
                .Property("LastModifiedTimestamp");

            modelBuilder.Entity(entityType.ClrType)
                .Property("LastModifiedBy");

            modelBuilder.Entity(entityType.ClrType)
                .Property("DeletedTimestamp");

            modelBuilder.Entity(entityType.ClrType)
                .Property("DeletedBy");

            // Ignore the computed properties - they're calculated from timestamps automatically
            modelBuilder.Entity(entityType.ClrType)
                .Ignore("Created");

            modelBuilder.Entity(entityType.ClrType)
                .Ignore("LastModified");

            modelBuilder.Entity(entityType.ClrType)
                .Ignore("Deleted");
        }
    }

    /// <summary>
    /// Configures soft delete global query filters
    /// </summary>
    private static void ConfigureSoftDelete(ModelBuilder modelBuilder)
    {
        var entityTypes = modelBuilder.Model.GetEntityTypes()
            .Where(e => typeof(ISoftDeletable).IsAssignableFrom(e.ClrType));

        foreach (var entityType in entityTypes)
        {
            // IsDeleted is not a column, so the filter tests DeletedTimestamp directly.
            modelBuilder.Entity(entityType.ClrType)
                .Ignore("IsDeleted");

            // This builds e => e.DeletedTimestamp == null for each CLR type, because the generic
            // HasQueryFilter needs a compile-time type. The constant takes the property's own type
            // so the comparison is valid for a nullable column.
            var parameter = Expression.Parameter(entityType.ClrType, "e");
            var property = Expression.Property(parameter, "DeletedTimestamp");
            var constant = Expression.Constant(null, property.Type);
            var equals = Expression.Equal(property, constant);
            var lambda = Expression.Lambda(equals, parameter);

            // The filter applies only to queries. Unique indexes still cover soft-deleted rows, so
            // a deleted row with the same AccountNumber and Channel still blocks inserting a new
            // one. Reading deleted rows needs IgnoreQueryFilters.
            modelBuilder.Entity(entityType.ClrType)
                .HasQueryFilter(lambda);
        }
    }

    /// <summary>
    /// Override SaveChangesAsync to automatically update audit fields across all entity types
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Stamping happens only in this overload. SaveChanges and SaveChangesAsync(bool,
        // CancellationToken) skip it. All entries in one save share this single timestamp.
        var utcNowMilliseconds = DateTimeExtensions.UtcNowMilliseconds();

        // Only Added and Modified entries are stamped. A Deleted entry is removed outright. Soft
        // delete depends on the caller setting DeletedTimestamp, which saves as Modified and so
        // also updates LastModified.
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Modified:
                    entry.Entity.LastModifiedTimestamp = utcNowMilliseconds;
                    entry.Entity.LastModifiedBy = _currentUserService.UserId;
                    break;

                case EntityState.Added:
                    entry.Entity.CreatedTimestamp = utcNowMilliseconds;
                    entry.Entity.CreatedBy = _currentUserService.UserId;
                    break;
            }
        }

        return await base.SaveChangesAsync(cancellationToken);
    }
}
