using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Plugs a database into the SDK: configures the EF Core options, prepares the schema through
/// InitializeAsync, and sets the service lifetime the context is registered with.
/// </summary>
public interface IStorageProvider
{
    /// <summary>
    /// Called while the DbContext options are being built, before any context exists.
    /// </summary>
    void Configure(DbContextOptionsBuilder builder);
    /// <summary>
    /// Runs against a live context before the store is used, so tables must exist once this
    /// returns.
    /// </summary>
    Task InitializeAsync(DbContext context, CancellationToken ct = default);
    /// <summary>
    /// Lifetime under which the context and store are registered in the DI container.
    /// </summary>
    ServiceLifetime Lifetime { get; }

    /// <summary>
    /// The concrete <see cref="IFdmsStateStore"/> implementation that this provider
    /// wants used as the SDK's secure-storage backend.
    /// <para>
    /// Add-on providers (Telvonex.FDMS.Storage.Sqlite, Telvonex.FDMS.Storage.SqlServer, …)
    /// override this to point at their own implementation so callers no longer have
    /// to pass the store instance to <c>UseStorageProvider</c> separately.
    /// </para>
    /// <para>
    /// When <c>null</c> (the default) the SDK falls back to whatever
    /// <see cref="IFdmsStateStore"/> was registered manually via
    /// <c>UseSecureStorage</c> / <c>UseInMemoryStorage</c> / <c>ConfigureServices</c>.
    /// This keeps the built-in <c>InMemoryStorageProvider</c> usable while letting
    /// every other provider hand-off the store as a single unit.
    /// </para>
    /// </summary>
    Type? StateStoreType => null;
}
