/*
 * Registers the Statements module's services: a SQLite database context built through a singleton
 * factory with an outbox interceptor, plus handlers, jobs, channels and monitoring. One
 * configuration check, whether distribution is available, decides whether the distribution handler
 * and job, the Soltevik policy provider, the bulk submission context and the Soltevik channel are
 * added. Generation, upload, archival and the Email and SMS channels are always registered.
 */
using CalvoRia.Modules.Statements.Application;
using CalvoRia.Modules.Statements.Features.Statements;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.Modules.Statements.Jobs;
using CalvoRia.Modules.Statements.Services;
using CalvoRia.Modules.Statements.Services.Channels;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.Modules.Statements;

internal sealed class StatementsServiceRegistrar : IModuleServiceRegistrar
{
    public int Priority => 30;

    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        var dataDir = configuration.ResolveDataDirectory();
        // StatementsConnection is used when set, otherwise DefaultConnection, and either is
        // normalized with the resolved data directory and the statements.db file name.
        var connectionString = (configuration.GetConnectionString("StatementsConnection")
            ?? configuration.GetConnectionString("DefaultConnection"))
            .NormalizeSqliteConnectionString(dataDir, "statements.db");

        // Singleton so that the singleton context factory below can resolve it from the root
        // provider without capturing a scoped service.
        services.AddSingleton<OutboxTriggerInterceptor<StatementsDbContext>>();

        services.AddDbContextFactory<StatementsDbContext>((sp, options) =>
        {
            options.UseSqlite(connectionString);
            // PendingModelChangesWarning is suppressed, so a model that differs from the latest
            // migration does not raise that warning.
            options.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
            options.AddInterceptors(sp.GetRequiredService<OutboxTriggerInterceptor<StatementsDbContext>>());
        }, ServiceLifetime.Singleton);

        // Bridge IDbContextFactory → IStatementDbContext for Scoped callers
        services.AddScoped<StatementsDbContext>(p => p.GetRequiredService<IDbContextFactory<StatementsDbContext>>().CreateDbContext());
        // Both types resolve to the same per-scope context created from the factory, so
        // StatementsDbContext and IStatementDbContext in one scope share one change tracker; the
        // container disposes it when the scope ends.
        services.AddScoped<IStatementDbContext>(provider => provider.GetRequiredService<StatementsDbContext>());

        // Outbox event publisher for this module's DbContext
        services.AddScoped<IEventPublisher<StatementsDbContext>, OutboxEventPublisher<StatementsDbContext>>();

        // Workflow error logger
        services.AddScoped<IWorkflowErrorLogger, StatementWorkflowErrorLogger>();

        // Distribution availability depends on configuration.
        var distributionAvailable = StatementDistributionConfigurationKeys.IsDistributionAvailable(configuration);

        services.AddScoped<StatementGenerationHandler>();

        // Statement distribution
        if (distributionAvailable)
            services.AddScoped<StatementDistributionHandler>();

        // Statement upload
        services.AddScoped<StatementUploadHandler>();

        // Bill ingestion settings
        services.Configure<BillIngestionSettings>(configuration.GetSection("BillIngestion"));

        // Only register Soltevik policy provider when distribution is configured.
        if (distributionAvailable)
            services.AddScoped<ISoltevikBillPolicyProvider, SoltevikBillPolicyProvider>();

        // Channel Configuration Service (reads from database)
        services.AddScoped<IChannelConfigurationService, ChannelConfigurationService>();

        // Distribution channels
        if (distributionAvailable)
        {
            // The bulk submission context is registered only alongside the Soltevik channel, under
            // the same flag.
            services.AddScoped<ISoltevikBulkSubmissionContext, SoltevikBulkSubmissionContext>();
            // Registered before Email and SMS, so IEnumerable<IDistributionChannel> lists Soltevik
            // first whenever distribution is available.
            services.AddScoped<IDistributionChannel, SoltevikDistributionChannel>();
        }
        // Resolving a single IDistributionChannel returns the last registration, the SMS channel;
        // only IEnumerable<IDistributionChannel> sees every channel.
        services.AddScoped<IDistributionChannel, EmailDistributionChannel>();
        services.AddScoped<IDistributionChannel, SmsDistributionChannel>();
        services.AddScoped<IDistributionPreflightService, DistributionPreflightService>();

        services.AddScoped<EventDispatcher>();
        services.AddScoped<ProcessOutboxHandler>();

        // Push event subscriptions
        services.AddScoped<IIntegrationEventHandler<StatementGeneratedEvent>, Features.Statements.Handlers.MqttStatementGeneratedEventHandler>();

        // Background jobs
        services.AddScoped<StatementGenerationJob>();
        // When distribution is unavailable, StatementDistributionJob is not registered, so
        // requiring it from the container fails.
        if (distributionAvailable)
            services.AddScoped<StatementDistributionJob>();
        services.AddScoped<StatementArchivalJob>();
        services.AddScoped<IRecurringJobRegistrar, StatementsJobRegistrar>();

        // Monitoring provider
        services.AddWorkflowSummaryProvider<StatementWorkflowSummaryProvider>();

        // Background services
        services.AddHostedService<StatementFieldsBackfillTask>();

        // Returns the same collection so that calls can be chained.
        return services;
    }
}
