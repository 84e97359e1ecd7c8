using System.Collections.Concurrent;
using CalvoRia.SharedKernel.Configuration;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.SharedKernel.Infrastructure.Persistence;

/// <summary>
/// The configuration audit log (configuration_audit.db). It has no migrations, so the schema is
/// created from the model the first time a database is opened in this process.
/// </summary>
public class ConfigurationAuditDbContext : DbContext
{
    private static readonly ConcurrentDictionary<string, bool> CreatedDatabases = new();

    public ConfigurationAuditDbContext(DbContextOptions<ConfigurationAuditDbContext> options)
        : base(options)
    {
        if (CreatedDatabases.TryAdd(Database.GetConnectionString() ?? string.Empty, true))
            Database.EnsureCreated();
    }

    public DbSet<ConfigurationAuditLog> ConfigurationAuditLogs => Set<ConfigurationAuditLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ConfigurationAuditLog>();
        entity.ToTable("ConfigurationAuditLogs");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.ConfigurationKey).IsRequired().HasMaxLength(500);
        entity.Property(e => e.Username).HasMaxLength(200);
        entity.HasIndex(e => new { e.ConfigurationKey, e.Timestamp });
    }
}
