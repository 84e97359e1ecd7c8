using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvoRia.WebApp.Jobs;

/// <summary>
/// At start, brings every registered database context that ships migrations up to date (before the
/// server takes requests); once the host is up, runs every module's <see cref="IRecurringJobRegistrar"/>.
/// </summary>
public sealed class ModuleJobHostingService(
    IServiceCollection registrations,
    IServiceProvider services,
    IConfiguration configuration,
    IHostApplicationLifetime lifetime,
    ILogger<ModuleJobHostingService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Every context registered through AddDbContext or a context factory leaves a
        // DbContextOptions<T> registration; the type argument identifies the context. Distinct
        // keeps a context registered both ways from being migrated twice.
        var contextTypes = registrations
            .Select(d => d.ServiceType)
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(DbContextOptions<>))
            .Select(t => t.GetGenericArguments()[0])
            .Distinct()
            .ToList();

        await using var scope = services.CreateAsyncScope();
        foreach (var contextType in contextTypes)
        {
            try
            {
                var factoryType = typeof(IDbContextFactory<>).MakeGenericType(contextType);
                // A context is taken from the scope when it is registered directly; otherwise it
                // is created through its IDbContextFactory<T>.
                await using var context = scope.ServiceProvider.GetService(contextType) as DbContext
                    ?? (DbContext)factoryType.GetMethod(nameof(IDbContextFactory<DbContext>.CreateDbContext))!
                        .Invoke(scope.ServiceProvider.GetRequiredService(factoryType), null)!;
                var migrations = context.Database.GetMigrations().ToList();
                // Contexts that ship no migrations are left untouched.
                if (migrations.Count == 0)
                    continue;
                // Pending migrations are read before migrating so the log can report how many were
                // applied.
                var pending = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
                await context.Database.MigrateAsync(cancellationToken);
                logger.LogInformation("Database {Context}: {Applied} migration(s) applied, {Total} known",
                    contextType.Name, pending.Count, migrations.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Database {Context} could not be migrated", contextType.Name);
            }
        }

        await SeedConfigurationDefinitionsAsync(cancellationToken);
        // Recurring jobs are registered only after the host has fully started, not during
        // start-up.
        lifetime.ApplicationStarted.Register(RegisterRecurringJobs);
    }

    /// <summary>
    /// The modules and plug-ins describe their settings through IConfigurationDefinitionProvider
    /// (registered, or found in their assemblies); the definitions go into the configuration
    /// repository that the settings pages and the configuration doctor read.
    /// </summary>
    private async Task SeedConfigurationDefinitionsAsync(CancellationToken cancellationToken)
    {
        // Without a configuration repository nothing is seeded.
        var repository = services.GetService<IConfigurationRepository>();
        if (repository is null)
            return;
        var providers = services.GetServices<IConfigurationDefinitionProvider>().ToList();
        // Registered providers come first. The assembly scan adds only types not already
        // registered, so no provider runs twice.
        var known = providers.Select(p => p.GetType()).ToHashSet();
        // Only assemblies already loaded whose names start with "CalvoRia." are scanned.
        providers.AddRange(AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name?.StartsWith("CalvoRia.", StringComparison.Ordinal) == true)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); } })
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IConfigurationDefinitionProvider).IsAssignableFrom(t)
                        && !known.Contains(t) && t.GetConstructor(Type.EmptyTypes) is not null)
            .Select(t => (IConfigurationDefinitionProvider)Activator.CreateInstance(t)!));
        var count = 0;
        foreach (var definition in providers.SelectMany(p => p.GetConfigurationDefinitions()))
        {
            // Definitions are upserted, so seeding again on every start updates existing keys
            // instead of duplicating them.
            await repository.UpsertDefinitionAsync(definition, cancellationToken);
            count++;
        }
        logger.LogInformation("{Count} configuration definition(s) from {Providers} provider(s)", count, providers.Count);
    }

    private void RegisterRecurringJobs()
    {
        using var scope = services.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IRecurringJobManager>();
        // Each registrar is isolated; a failure in one does not stop the others from registering.
        foreach (var registrar in scope.ServiceProvider.GetServices<IRecurringJobRegistrar>())
        {
            try
            {
                registrar.RegisterJobs(manager, configuration);
                logger.LogInformation("Recurring jobs registered by {Registrar}", registrar.GetType().Name);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Recurring job registrar {Registrar} failed", registrar.GetType().Name);
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
