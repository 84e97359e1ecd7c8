using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CalvoRia.Modules.Fiscalization.Infrastructure;

/// <summary>
/// Design-time factory for EF Core migrations of the Fiscalization module.
/// Uses the `fiscalization.db` database file and a `CurrentUserService`
/// stub, since migrations don't resolve a real user.
///
/// Without this, `dotnet ef migrations add ...` from the module project fails with
/// `Unable to create an object of type 'FiscalizationDbContext'` because EF Core
/// can't find a way to construct the context outside of the DI container.
/// </summary>
public class FiscalizationDbContextFactory : IDesignTimeDbContextFactory<FiscalizationDbContext>
{
    /// <summary>
    /// Called only by the EF Core tooling at design time; the args array is ignored, so the
    /// database path is fixed by the product-root lookup below.
    /// </summary>
    public FiscalizationDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<FiscalizationDbContext>();

        // Anchored at the product root, not `Path.GetFullPath("data/fiscalization.db")`:
        // dotnet ef sets the working directory to the module project folder, which
        // would resolve to a scratch database with no tables. Same seam the host
        // uses, so the dev and design-time targets cannot drift apart.
        optionsBuilder.UseSqlite($"Data Source={SharedConfigurationExtensions.ResolveProductRootDatabasePath("fiscalization.db")}");
        var designTimeCurrentUserService = new DesignTimeCurrentUserService();

        return new FiscalizationDbContext(optionsBuilder.Options, designTimeCurrentUserService);
    }

    /// <summary>
    /// Minimal user stub so the context can be built without DI. Guid.Empty is what any audit
    /// stamping sees if a design-time context ever saves data.
    /// </summary>
    private class DesignTimeCurrentUserService : ICurrentUserService
    {
        public System.Guid UserId => System.Guid.Empty;
    }
}
