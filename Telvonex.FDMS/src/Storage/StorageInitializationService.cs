using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

/// <summary>
/// Hosted service that runs once at host startup to ensure the provider-specific
/// database schema is applied before any FDMS operation executes.
/// Uses IStorageProvider.InitializeAsync so each provider runs its own
/// initialization (SQLite PRAGMAs, SQL Server schema, PostgreSQL extensions, etc.).
/// </summary>
internal sealed class StorageInitializationService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IStorageProvider _storageProvider;
    private readonly ILogger<StorageInitializationService> _logger;

    public StorageInitializationService(
        IServiceProvider serviceProvider,
        IStorageProvider storageProvider,
        ILogger<StorageInitializationService> logger)
    {
        _serviceProvider = serviceProvider;
        _storageProvider = storageProvider;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: tables first, then missing columns, then provider setup, all before the host
    /// goes on to any work that uses the database.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // FiscalDbContext is resolved from a scope so a scoped context can be used from this
        // singleton service and disposed afterwards.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<FiscalDbContext>();

        // Create-if-missing path.
        await dbContext.Database.EnsureCreatedAsync(cancellationToken);

        // Upgrade path for DBs that already exist from an earlier SDK release. Idempotent.
        await SchemaUpgrade.ApplyAdditiveColumnsAsync(dbContext, _logger, cancellationToken);

        // Provider-specific initialization (SQLite PRAGMAs, SQL Server config, PostgreSQL
        // extensions/schemas, etc.).
        await _storageProvider.InitializeAsync(dbContext, cancellationToken);

        _logger.LogInformation("SDK storage initialized");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
