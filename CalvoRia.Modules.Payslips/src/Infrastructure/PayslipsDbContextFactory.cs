using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CalvoRia.Modules.Payslips.Infrastructure;

/// <summary>
/// Design-time factory used by `dotnet ef migrations` so no working directory or
/// cross-project DI graph is needed to resolve the migration provider.
/// </summary>
public class PayslipsDbContextFactory : IDesignTimeDbContextFactory<PayslipsDbContext>
{
    /// <summary>
    /// Only the migration tools use this, so a fixed user and the real protector are enough; the
    /// converter needs a protector instance.
    /// </summary>
    public PayslipsDbContext CreateDbContext(string[] args)
    {
        var path = SharedConfigurationExtensions.ResolveProductRootDatabasePath("payslips.db");
        var optionsBuilder = new DbContextOptionsBuilder<PayslipsDbContext>();
        optionsBuilder.UseSqlite($"Data Source={path}");

        return new PayslipsDbContext(optionsBuilder.Options, new DesignTimeCurrentUserService(), new DpapiPayslipDataProtector());
    }

    private class DesignTimeCurrentUserService : ICurrentUserService
    {
        /// <summary>
        /// Any row this context saves at design time is recorded as created by the empty id.
        /// </summary>
        public Guid UserId => Guid.Empty;
    }
}
