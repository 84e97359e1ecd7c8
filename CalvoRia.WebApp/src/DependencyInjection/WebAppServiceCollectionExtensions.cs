using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Infrastructure.Certificates;
using CalvoRia.SharedKernel.Infrastructure.Security;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.WebApp.Jobs;
using CalvoRia.WebApp.Services.ConfigurationDoctor;
using Microsoft.AspNetCore.DataProtection;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Services.Features;
using CalvoRia.WebApp.Services.Integrations;
using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Services.Scheduling;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CalvoRia.WebApp.DependencyInjection;

/// <summary>The registrations <see cref="SyncWebApp.Build"/> makes, one method per area.</summary>
public static class WebAppServiceCollectionExtensions
{
    /// <summary>
    /// Razor components with interactive server rendering, SignalR, and Hangfire (client and server) on the SQLite file;
    /// the server serves the queues the jobs name.
    /// </summary>
    public static IServiceCollection AddBlazorServices(this IServiceCollection services, string hangfireDbPath)
    {
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddScoped<ToastService>();
        services.AddSignalR();
        services.AddHangfire(configuration => configuration
            .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
            .UseSimpleAssemblyNameTypeSerializer()
            .UseRecommendedSerializerSettings()
            .UseSQLiteStorage(hangfireDbPath, new SQLiteStorageOptions()));
        services.AddHangfireServer(options => options.Queues = ["default", "background"]);
        return services;
    }

    /// <summary>The shared configuration store, channel settings and audit databases in the data folder.</summary>
    public static IServiceCollection AddConfigurationManagement(this IServiceCollection services, string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        services.AddConfigurationServices();
        services.AddChannelSettingsServices(dataDirectory);
        services.AddConfigurationAuditServices(dataDirectory);
        // The same config.json the configuration pipeline layers in (SyncWebApp).
        services.AddSingleton<IJsonConfigService>(sp => new JsonConfigService(
            Path.Combine(dataDirectory, "config.json"), sp.GetRequiredService<ILogger<JsonConfigService>>()));
        services.TryAddSingleton<ICurrentUserService, SystemUserService>();
        // Secrets the UI stores are protected with ASP.NET Core Data Protection, keys kept in the data folder.
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
        services.TryAddSingleton<ISecretProtectionService, SecretProtectionService>();
        services.AddSingleton(sp => new CertificateStorageService(dataDirectory, sp.GetRequiredService<ILogger<CertificateStorageService>>()));
        // The certificate panel and the FDMS connection test read the device certificate as the fdms health check does,
        // also while fiscalisation (which registers it when enabled) is off.
        services.TryAddScoped<FdmsCertificateService>();
        services.AddScoped<IConfigurationManagementService, ConfigurationManagementService>();
        services.AddSingleton<IConnectionTestService, ConnectionTestService>();
        services.AddSingleton<PendingRestartService>();
        services.AddHostedService(sp => sp.GetRequiredService<PendingRestartService>());
        services.AddScoped<IConfigurationDoctorService, ConfigurationDoctorService>();
        return services;
    }

    /// <summary>
    /// Discovers the modules (which register their services, ERP plug-ins and job registrars),
    /// migrates every module database at start and registers every module's recurring jobs once
    /// the host is up.
    /// </summary>
    public static IServiceCollection AddJobHosting(this IServiceCollection services, IConfiguration configuration, ILogger logger)
    {
        // First of all hosted services, so the databases are migrated before any other starts.
        services.Insert(0, ServiceDescriptor.Singleton<IHostedService>(sp => new ModuleJobHostingService(services, sp, configuration,
            sp.GetRequiredService<IHostApplicationLifetime>(), sp.GetRequiredService<ILogger<ModuleJobHostingService>>())));
        services.AddModules(configuration, logger);
        // What the modules' handlers need from the host: the outbox's event types and the MQTT
        // publisher (a no-op one unless the Mqtt section enables it).
        services.TryAddSingleton<IIntegrationEventTypeRegistry, IntegrationEventTypeRegistry>();
        services.AddMqttPublisher(configuration);
        services.AddSingleton<ScheduledJobCatalog>();
        services.AddScoped<JobScheduleViewService>();
        return services;
    }

    /// <summary>Workflow, statement and dependency-alert monitoring.</summary>
    public static IServiceCollection AddMonitoringServices(this IServiceCollection services, IConfiguration configuration)
    {
        // The payments module registers only its context; monitoring reads it through a factory,
        // as CalvoRia.Modules.Fiscalization does for its own.
        services.AddDbContextFactory<PaymentsDbContext>(lifetime: ServiceLifetime.Scoped);
        services.AddScoped<IWorkflowMonitoringService, WorkflowMonitoringService>();
        services.AddScoped<IStatementDashboardService, StatementDashboardService>();
        services.AddSingleton<IGalviTiaAlertStore, GalviTiaAlertStore>();
        services.AddScoped<IDiagnosticExportService, DiagnosticExportService>();
        services.AddScoped<IAlertService, AlertService>();
        services.AddScoped<IJobMonitoringService, JobMonitoringService>();
        services.AddScoped<IHealthCheckService, AppHealthCheckService>();
        services.AddScoped<IReportExportService, ReportExportService>();
        services.AddScoped<IWorkflowDetailsService, WorkflowDetailsService>();
        services.AddScoped<IPaymentSearchService, PaymentSearchService>();
        services.AddHealthChecks().AddIntegrationEndpointChecks();
        return services;
    }

    /// <summary>The integration catalogue and its registry.</summary>
    public static IServiceCollection AddIntegrations(this IServiceCollection services)
    {
        foreach (var descriptor in BuiltInIntegrations.All)
            services.AddSingleton(descriptor);
        services.AddSingleton<IIntegrationRegistry, IntegrationRegistry>();
        services.AddSingleton<IIntegrationStatusProvider, SoltevikStatusProvider>();
        services.AddSingleton<IIntegrationStatusProvider>(ErpStatusProvider.Dalrofen());
        services.AddSingleton<IIntegrationStatusProvider>(ErpStatusProvider.Sage());
        services.AddSingleton<IIntegrationStatusProvider, FdmsStatusProvider>();
        services.AddSingleton<IIntegrationStatusProvider, EInvoicingStatusProvider>();
        services.AddScoped<IntegrationStatusService>();
        services.AddScoped<IntegrationFlowService>();
        return services;
    }

    /// <summary>The feature switches derived from the integrations.</summary>
    public static IServiceCollection AddFeatures(this IServiceCollection services)
    {
        services.AddSingleton<IFeatureCatalog, FeatureCatalog>();
        services.AddScoped<FeatureService>();
        return services;
    }

    /// <summary>The clock the pages and monitoring read, and the metrics infrastructure.</summary>
    public static WebApplicationBuilder AddTelemetry(this WebApplicationBuilder builder)
    {
        builder.Services.TryAddSingleton(TimeProvider.System);
        builder.Services.AddMetrics();
        return builder;
    }

    /// <summary>The runner that executes modules' manual operations and streams their progress.</summary>
    public static IServiceCollection AddManualOperations(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ManualOperationRunner>();
        return services;
    }
}
