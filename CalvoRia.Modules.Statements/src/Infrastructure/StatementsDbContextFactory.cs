/*
 * Lets EF Core design-time tools build a StatementsDbContext without the application's service
 * container. It points the context at a SQLite statements.db file whose path comes from
 * ResolveProductRootDatabasePath.
 */
using System;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CalvoRia.Modules.Statements.Infrastructure;

public class StatementsDbContextFactory : IDesignTimeDbContextFactory<StatementsDbContext>
{
    public StatementsDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<StatementsDbContext>();
        optionsBuilder.UseSqlite($"Data Source={SharedConfigurationExtensions.ResolveProductRootDatabasePath("statements.db")}");
        var designTimeUserService = new DesignTimeCurrentUserService();
        return new StatementsDbContext(optionsBuilder.Options, designTimeUserService);
    }

    /// <summary>
    /// Fixed identity for the context's constructor, which requires an ICurrentUserService; it
    /// reports an empty user id and the name EF-Tools.
    /// </summary>
    private class DesignTimeCurrentUserService : ICurrentUserService
    {
        public Guid UserId => Guid.Empty;
        public string Username => "EF-Tools";
    }
}
