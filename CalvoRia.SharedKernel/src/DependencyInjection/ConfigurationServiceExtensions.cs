/*
 * Registers configuration-related services in the dependency injection container: configuration,
 * heartbeat and tenant-config repositories as singletons, plus two SQLite-backed EF Core context
 * factories whose database files sit in a caller-supplied data directory. Each method returns the
 * same collection so calls can be chained.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace CalvoRia.SharedKernel.DependencyInjection;

public static class ConfigurationServiceExtensions
{
    public static IServiceCollection AddConfigurationServices(this IServiceCollection services)
    {
        services.AddSingleton<InMemoryConfigurationDefinitionStore>();
        services.AddSingleton<IConfigurationRepository, HybridConfigurationRepository>();
        services.AddSingleton<IHeartbeatRepository, InMemoryHeartbeatRepository>();
        services.AddSingleton<Contracts.Persistence.ITenantConfigRepository, JsonTenantConfigRepository>();
        return services;
    }

    public static IServiceCollection AddChannelSettingsServices(this IServiceCollection services, string dataDir)
    {
        var dbPath = System.IO.Path.Combine(dataDir, "channel_settings.db");
        var cs = $"Data Source={dbPath}";
        // The factory itself is a singleton, so singleton consumers can take it. The repository
        // below is scoped, giving one instance per DI scope.
        services.AddDbContextFactory<ChannelSettingsDbContext>(options => options.UseSqlite(cs), ServiceLifetime.Singleton);
        services.AddScoped<IChannelSettingsRepository, EfChannelSettingsRepository>();
        return services;
    }

    public static IServiceCollection AddConfigurationAuditServices(this IServiceCollection services, string dataDir)
    {
        var dbPath = System.IO.Path.Combine(dataDir, "configuration_audit.db");
        var cs = $"Data Source={dbPath}";
        // Only the context factory is registered for the audit database; no repository is added
        // here.
        services.AddDbContextFactory<ConfigurationAuditDbContext>(options => options.UseSqlite(cs), ServiceLifetime.Singleton);
        return services;
    }
}
