/*
 * Wires the e-invoicing module into DI. It binds the options section, points the module's own
 * SQLite context at the shared data directory, and registers the platform HTTP client. It then
 * adds the scoped services, the handlers and jobs, the recurring-job registrar and one singleton
 * per scheduled definition.
 */
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Features.Counter;
using CalvoRia.Modules.EInvoicing.Features.MasterData;
using CalvoRia.Modules.EInvoicing.Features.Reconciliation;
using CalvoRia.Modules.EInvoicing.Features.Standing;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Jobs;
using CalvoRia.Modules.EInvoicing.Link;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing;

internal sealed class EInvoicingServiceRegistrar : IModuleServiceRegistrar
{
    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<EInvoicingOptions>(configuration.GetSection(EInvoicingConfigurationKeys.SectionName));

        // The EInvoicingConnection string, which may be null, goes to the shared normaliser
        // together with the data directory and the file name einvoicing.db.
        var dataDir = SharedConfigurationExtensions.ResolveDataDirectory(configuration);
        var connectionString = SharedConfigurationExtensions.NormalizeSqliteConnectionString(
            configuration.GetConnectionString("EInvoicingConnection"), dataDir, "einvoicing.db");
        // AddDbContext registers the context as scoped, so each scope (one job run or request)
        // gets its own change tracker.
        services.AddDbContext<EInvoicingDbContext>(options => options.UseSqlite(connectionString));

        // TryAdd keeps a TimeProvider that was registered earlier, such as a fixed clock, and adds
        // the system clock only when none exists.
        services.TryAddSingleton(TimeProvider.System);

        // The timeout is read once, when the client is built; the base URL and token are read on
        // every call from the options monitor.
        services.AddHttpClient<IEInvoicingPlatformClient, EInvoicingPlatformClient>((sp, http) =>
            http.Timeout = TimeSpan.FromSeconds(Math.Max(1, sp.GetRequiredService<IOptionsMonitor<EInvoicingOptions>>().CurrentValue.TimeoutSeconds)));

        // Scoped services that take EInvoicingDbContext share one instance within a scope, so
        // within one job run they see each other's tracked changes.
        services.AddScoped<IEInvoicingLinkService, EInvoicingLinkService>();
        services.AddScoped<SyncStateStore>();
        services.AddScoped<CounterLedgerResolver>();
        services.AddScoped<EInvoicingFeedStatus>();
        services.AddScoped<PlatformPusher>();
        services.AddScoped<MasterDataSyncHandler>();
        services.AddScoped<StandingSyncHandler>();
        services.AddScoped<CounterTransactionsHandler>();
        services.AddScoped<CounterReconciliationHandler>();

        // The jobs are registered as their concrete types, because the registrar's expressions
        // name those types.
        services.AddScoped<EInvoicingMasterDataJob>();
        services.AddScoped<EInvoicingStandingJob>();
        services.AddScoped<EInvoicingCounterJob>();
        services.AddScoped<EInvoicingReconciliationJob>();

        // AddScoped appends, so registrars of the same interface from other modules stay
        // registered alongside this one.
        services.AddScoped<IRecurringJobRegistrar, EInvoicingJobRegistrar>();
        // Resolving IEnumerable<ScheduledJobDefinition> then yields these same instances, one per
        // entry in All.
        foreach (var scheduled in EInvoicingScheduledJobs.All)
            services.AddSingleton(scheduled);

        return services;
    }
}
