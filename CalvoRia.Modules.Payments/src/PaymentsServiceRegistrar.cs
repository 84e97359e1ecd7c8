/*
 * Registers the Payments module's services in the dependency-injection container: a SQLite context
 * with an outbox interceptor, a named Soltevik HTTP client with resilience, ERP adapters, workflow
 * handlers, manual operations, integration-event handlers and recurring jobs. The connection
 * string is resolved first because the context registration captures it. Several interfaces
 * forward to the one scoped PaymentsDbContext, so work done through any of them in a scope uses
 * the same context. TryAdd calls keep any earlier registration of a shared service instead of
 * replacing it.
 */
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Features.Payments;
using CalvoRia.Modules.Payments.Features.Payments.Handlers;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.Modules.Payments.Infrastructure.Update;
using Telvonex.Windows.Host.Updates;
using CalvoRia.Modules.Payments.Features.Accounts;
using CalvoRia.Modules.Payments.Features.CurrencyRates;
using CalvoRia.Modules.Payments.Features.Settlements;
using CalvoRia.Modules.Payments.Jobs;
using CalvoRia.Modules.Payments.Infrastructure.Soltevik;
using CalvoRia.Modules.Payments.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.SharedKernel.Services;
using CalvoRia.SharedKernel.Telemetry;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;

namespace CalvoRia.Modules.Payments;

internal sealed class PaymentsServiceRegistrar : IModuleServiceRegistrar
{
    /// <summary>
    /// Returns a fixed value of 10; how registrars are ordered by it is up to whoever consumes
    /// IModuleServiceRegistrar.
    /// </summary>
    public int Priority => 10;

    public IServiceCollection RegisterServices(
        IServiceCollection services,
        IConfiguration configuration)
    {
        var dataDirectory = configuration.ResolveDataDirectory();
        // PaymentsConnection takes precedence and DefaultConnection is the fallback; the result is
        // then normalized against the data directory with "payments.db" as the file name.
        var connectionString = (configuration.GetConnectionString("PaymentsConnection")
                                ?? configuration.GetConnectionString("DefaultConnection"))
            .NormalizeSqliteConnectionString(dataDirectory, "payments.db");

        // Registered as a reusable service but applied per-context — see the
        // comment on OutboxTriggerInterceptor.
        services.AddSingleton<OutboxTriggerInterceptor<PaymentsDbContext>>();

        // The interceptor is taken from the provider, so the one singleton instance is added to
        // the options of every context created. The pending-model-changes warning is ignored so EF
        // Core does not raise it for this context.
        services.AddDbContext<PaymentsDbContext>(
            (sp, options) => options.UseSqlite(connectionString, _ => { })
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
                .AddInterceptors(sp.GetRequiredService<OutboxTriggerInterceptor<PaymentsDbContext>>()));

        // Forwards to the already registered context rather than creating a second instance per
        // scope.
        services.AddScoped<IPaymentDbContext>(provider => provider.GetRequiredService<PaymentsDbContext>());
        services.AddScoped<IEventPublisher<PaymentsDbContext>, OutboxEventPublisher<PaymentsDbContext>>();

        services.Configure<SoltevikSettings>(configuration.GetSection("Soltevik"));
        // A singleton, so one token service is shared across all scopes and requests.
        services.AddSingleton<SoltevikTokenService>();

        // Delegating handlers are transient because the HTTP client factory builds a fresh handler
        // chain for each pooled handler lifetime and handlers cannot be shared between chains.
        services.AddTransient<SoltevikAuthHandler>();
        services.AddTransient<SoltevikHttpLoggingHandler>();

        // Handlers run in the order they are added: the logging handler wraps the auth handler,
        // and the resilience handler, added last, sits closest to the primary handler.
        services.AddHttpClient("SoltevikApi", (sp, client) =>
            {
                var settings = sp.GetRequiredService<IOptionsMonitor<SoltevikSettings>>().CurrentValue;
                if (!string.IsNullOrEmpty(settings.ApiUrl))
                {
                    client.BaseAddress = new Uri(settings.ApiUrl.TrimEnd('/') + "/");
                }
            })
            .AddHttpMessageHandler<SoltevikHttpLoggingHandler>()
            .AddHttpMessageHandler<SoltevikAuthHandler>()
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // Settings are read when the factory builds a primary handler, so changes to
                // Soltevik settings only reach new handlers as old ones are recycled.
                var settings = sp.GetRequiredService<IOptionsMonitor<SoltevikSettings>>().CurrentValue;
                var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("SoltevikHttpClient");
                var handler = new HttpClientHandler();
                if (settings.BypassSslValidation)
                {
                    logger.LogWarning("Soltevik SSL certificate validation is bypassed. " +
                        "Disable Soltevik:BypassSslValidation when proper certificates are installed");
                    handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
                }
                return handler;
            })
            .AddStandardResilienceHandler(options =>
            {
                // Being innermost, each retry re-sends only through the primary handler, not
                // through auth or logging again. Within a 60-second window with at least 3
                // requests, a failure ratio of 0.5 or more opens the circuit for 1 minute.
                options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
                options.CircuitBreaker.FailureRatio = 0.5;
                options.CircuitBreaker.MinimumThroughput = 3;
                options.CircuitBreaker.BreakDuration = TimeSpan.FromMinutes(1);
                // Up to 3 retries give at most 4 attempts of 30 seconds each; 4 × 30 s already
                // equals the 2-minute total timeout, so backoff delays can make the total cut off
                // the last attempt.
                options.Retry.MaxRetryAttempts = 3;
                options.Retry.BackoffType = DelayBackoffType.Exponential;
                options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
                options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(2);
            });

        services.AddScoped<ISoltevikService, SoltevikServiceAdapter>();
        services.AddSingleton<ISoltevikCapabilities, SoltevikCapabilitiesProvider>();

        services.Configure<AccountSyncSettings>(configuration.GetSection("AccountSync"));
        // The unsupported feed is keyed under ActiveErpProvider.None; the unkeyed interface
        // resolves to the scope's adapter instance, so consumers reach the feed through
        // ErpDebtorBalanceFeedAdapter.
        services.AddKeyedScoped<IErpDebtorBalanceFeed, UnsupportedErpDebtorBalanceFeed>(ActiveErpProvider.None.ToString());
        services.AddScoped<ErpDebtorBalanceFeedAdapter>();
        services.AddScoped<IErpDebtorBalanceFeed>(sp => sp.GetRequiredService<ErpDebtorBalanceFeedAdapter>());

        services.Configure<SyncStatusPushSettings>(configuration.GetSection("SyncStatusPush"));
        // TryAdd keeps an update state already registered by the host, so only one shared instance
        // exists.
        services.TryAddSingleton<Telvonex.Windows.Host.Updates.IUpdateState,
            Telvonex.Windows.Host.Updates.UpdateState>();
        services.AddScoped<SoltevikUpdateManifestSource>();
        services.TryAddScoped<HttpUpdateManifestSource>();
        // The composite is built by hand with the Soltevik source passed before the HTTP source;
        // both are resolved from the same scope.
        services.AddScoped<IUpdateManifestSource>(sp => new CompositeUpdateManifestSource(
            sp.GetRequiredService<SoltevikUpdateManifestSource>(),
            sp.GetRequiredService<HttpUpdateManifestSource>(),
            sp.GetRequiredService<ILogger<CompositeUpdateManifestSource>>()));

        services.Configure<CurrencyRateSyncSettings>(configuration.GetSection("CurrencyRateSync"));
        // Same keyed-fallback and adapter-forwarding pattern as the debtor balance feed.
        services.AddKeyedScoped<IErpCurrencyRateFeed, UnsupportedErpCurrencyRateFeed>(ActiveErpProvider.None.ToString());
        services.AddScoped<ErpCurrencyRateFeedAdapter>();
        services.AddScoped<IErpCurrencyRateFeed>(sp => sp.GetRequiredService<ErpCurrencyRateFeedAdapter>());

        services.Configure<ProcessorSettlementSyncSettings>(configuration.GetSection("ProcessorSettlementSync"));
        services.AddKeyedScoped<IErpSettlementPoster, UnsupportedErpSettlementPoster>(ActiveErpProvider.None.ToString());
        services.AddScoped<ErpSettlementPosterAdapter>();
        services.AddScoped<IErpSettlementPoster>(sp => sp.GetRequiredService<ErpSettlementPosterAdapter>());
        // Another view of the same scoped PaymentsDbContext used by settlement sync.
        services.AddScoped<IProcessorSettlementDbContext>(provider =>
            provider.GetRequiredService<PaymentsDbContext>());

        services.Configure<ErpSettings>(configuration.GetSection("ErpSettings"));

        services.AddScoped<IWorkflowErrorLogger, PaymentWorkflowErrorLogger>();
        services.AddScoped<IWorkflowFailureRecorder, WorkflowFailureRecorder>();
        services.AddScoped<AccountSyncHandler>();
        services.AddScoped<CurrencyRateSyncHandler>();
        services.AddScoped<PaymentIngestionHandler>();
        services.AddScoped<PaymentReversalIngestionHandler>();
        services.AddScoped<ProcessorSettlementSyncHandler>();
        services.AddScoped<ErpCreationHandler>();
        services.AddScoped<FiscalizationHandler>();
        services.AddScoped<PaymentCompletionHandler>();
        services.TryAddSingleton<ErpMetricTag>();
        services.AddScoped<IPaymentBacklogReader, PaymentBacklogReader>();
        services.AddHostedService<PaymentBacklogGauges>();
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IErpFailureReporter, ErpFailureReporter>();
        services.AddScoped<PaymentWorkflowRunner>();
        // Manual operations are looked up by their OperationType string key, so each key must be
        // unique across these registrations.
        services.AddKeyedScoped<IManualOperation<IReadOnlyDictionary<string, string>>, ProcessWorkflowStepOperation>(ProcessWorkflowStepOperation.OperationType);
        services.AddKeyedScoped<IManualOperation<IReadOnlyDictionary<string, string>>, ProcessAllPendingOperation>(ProcessAllPendingOperation.OperationType);
        services.AddKeyedScoped<IManualOperation<IReadOnlyDictionary<string, string>>, PaymentSyncOperation>(PaymentSyncOperation.OperationType);
        // Each key gets a factory that passes its status array to ActivatorUtilities, which fills
        // the remaining constructor parameters from the container; e.g. "BulkFiscalization" yields
        // an operation for ReceiptCreated and FiscalizationFailed.
        foreach (var (operation, stage) in new (string, PaymentWorkflowStatus[])[]
        {
            ("BulkErpCreation", [PaymentWorkflowStatus.Received, PaymentWorkflowStatus.ErpCreationFailed]),
            ("BulkFiscalization", [PaymentWorkflowStatus.ReceiptCreated, PaymentWorkflowStatus.FiscalizationFailed]),
            ("BulkCompletion", [PaymentWorkflowStatus.Processing, PaymentWorkflowStatus.Failed_SoltevikUpdate, PaymentWorkflowStatus.Failed_Fiscalisation]),
        })
            services.AddKeyedScoped<IManualOperation<IReadOnlyDictionary<string, string>>>(operation, (sp, _) =>
                ActivatorUtilities.CreateInstance<PaymentStageOperation>(sp, [stage]));
        services.AddScoped<EventDispatcher>();
        services.AddScoped<ProcessOutboxHandler>();
        // These three registrations form a chain: PaymentIngestedEvent goes to
        // ErpTransactionCreatorHandler, ErpTransactionCreatedEvent to PaymentFiscalizerHandler,
        // and PaymentFiscalizedEvent to PaymentCompleterHandler.
        services.AddScoped<IIntegrationEventHandler<PaymentIngestedEvent>, ErpTransactionCreatorHandler>();
        services.AddScoped<IIntegrationEventHandler<ErpTransactionCreatedEvent>, PaymentFiscalizerHandler>();
        services.AddScoped<IIntegrationEventHandler<PaymentFiscalizedEvent>, PaymentCompleterHandler>();
        services.AddScoped<CalvoRia.SharedKernel.Infrastructure.Mqtt.IMqttMessageHandler, Features.Payments.Handlers.MqttPaymentNotificationHandler>();
        services.AddWorkflowSummaryProvider<PaymentWorkflowSummaryProvider>();

        // Built with TimeProvider.System directly, not with the TimeProvider resolved from the
        // container.
        services.TryAddSingleton<IErpProviderHold>(_ => new ErpProviderHold(TimeProvider.System));
        // Values are read once, when the singleton is first resolved; missing keys default to 5
        // consecutive failures and a 300-second cooldown.
        services.TryAddSingleton<IServiceHealthTracker>(sp =>
        {
            var configuration = sp.GetRequiredService<IConfiguration>();
            var threshold = configuration.GetValue(
                "WorkflowJobs:ConsecutiveFailureThreshold",
                5);

            var cooldownSeconds = configuration.GetValue(
                "WorkflowJobs:CircuitCooldownSeconds",
                300);

            return new ServiceHealthTracker(
                threshold,
                cooldownSeconds);
        });
        services.AddScoped<SoltevikTenantConfigService>();
        services.AddHostedService<TenantConfigStartupFetch>();

        // Jobs are scoped so each run gets its own context; PaymentsJobRegistrar is the
        // registration that schedules recurring jobs.
        services.AddScoped<AccountSyncJob>();
        services.AddScoped<CurrencyRateSyncJob>();
        services.AddScoped<PaymentIngestionJob>();
        services.AddScoped<PaymentReversalIngestionJob>();
        services.AddScoped<ProcessorSettlementSyncJob>();
        services.AddScoped<PaymentArchivalJob>();
        services.AddScoped<TenantConfigRefreshJob>();
        services.AddScoped<SyncStatusPushJob>();
        services.AddScoped<IRecurringJobRegistrar, PaymentsJobRegistrar>();

        services.AddScoped<DevelopmentDataSeeder>();
        // Forwards to the concrete seeder so both registrations yield the same instance within a
        // scope.
        services.AddScoped<IDataSeeder>(sp => sp.GetRequiredService<DevelopmentDataSeeder>());
        // Returns the same collection so callers can chain further registrations.
        return services;
    }
}
