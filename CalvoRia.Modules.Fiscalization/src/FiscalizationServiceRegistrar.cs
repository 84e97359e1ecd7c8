/*
 * Builds the Fiscalization module's services from configuration at startup. It registers a
 * SQLite-backed FiscalizationDbContext with an outbox interceptor and binds FdmsConfig. It then
 * checks for a usable device certificate, either by thumbprint in an X509 store or as a file on
 * disk, and turns FDMS off when neither is found, so the SDK is only set up when it has a
 * certificate. The enabled branch configures the SDK and registers the live device, fiscal day,
 * receipt and health-check services. The disabled branch registers the Disabled implementations of
 * IFdmsService and IFdmsDayManagementService. Registrations shared by both modes come last.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.DependencyInjection;
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Features.FiscalDay;
using CalvoRia.Modules.Fiscalization.HealthChecks;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;
using CalvoRia.Modules.Fiscalization.Jobs;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Fiscalization;

/// <summary>
/// Registers all Fiscalization module services into the DI container.
/// Discovered by the Host via reflection and invoked in dependency order.
/// </summary>
internal sealed class FiscalizationServiceRegistrar : IModuleServiceRegistrar
{
    public int Priority => 20;

    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // A module-specific FiscalizationConnection wins over DefaultConnection. Whichever is
        // found is resolved against the data directory, with fiscalization.db as the file name.
        var dataDir = configuration.ResolveDataDirectory();
        var dbConnectionString = (configuration.GetConnectionString("FiscalizationConnection") ??
                                  configuration.GetConnectionString("DefaultConnection"))
            .NormalizeSqliteConnectionString(dataDir, "fiscalization.db");

        // The interceptor is a singleton, and the options callback below resolves it from the
        // provider it is given, so every context created here gets the same instance.
        services.AddSingleton<OutboxTriggerInterceptor<FiscalizationDbContext>>();
        services.AddDbContext<FiscalizationDbContext>((sp, options) =>
        {
            options.UseSqlite(dbConnectionString);
            // Stops EF Core from raising its pending-model-changes warning when the model differs
            // from the latest migration snapshot.
            options.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
            options.AddInterceptors(sp.GetRequiredService<OutboxTriggerInterceptor<FiscalizationDbContext>>());
        });
        // Read by the workflow summary provider and the monitoring page; scoped, as the context
        // needs the scoped current user.
        services.AddDbContextFactory<FiscalizationDbContext>(lifetime: ServiceLifetime.Scoped);

        // The interface resolves to the same scoped context instance, so code using the interface
        // and code using the concrete type share one change tracker per scope.
        services.AddScoped<IFiscalizationDbContext>(provider => provider.GetRequiredService<FiscalizationDbContext>());

        // Event publisher — persists to outbox for this module's schema
        services.AddScoped<IEventPublisher<FiscalizationDbContext>,
            OutboxEventPublisher<FiscalizationDbContext>>();

        // Bind FdmsConfig from configuration
        services.Configure<FdmsConfig>(configuration.GetSection("Fdms"));

        var fdmsEnabledKey = FdmsConfigurationKeys.GetFullKey("IsEnabled");
        // GetValue<bool> returns false when the key is absent, so FDMS stays off unless it is
        // enabled explicitly.
        var fdmsEnabled = configuration.GetValue<bool>(fdmsEnabledKey);

        var certFilePath = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceCertificateFilePath"));
        var certThumbprint = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"));
        var certStoreLocation = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceCertificateStore"), "CurrentUser");
        // Both probes run even when FDMS is disabled. The file probe only checks that the path
        // exists, not that the file loads or the password fits.
        var storeCertAvailable = TryResolveStoreCertificate(certThumbprint, certStoreLocation);
        var fileCertAvailable = !string.IsNullOrWhiteSpace(certFilePath) && File.Exists(certFilePath);

        // IsEnabled with no usable certificate is quietly downgraded, so the disabled services get
        // registered instead.
        // The jobs and pages read the flag from FdmsConfig, so they see the downgrade too.
        if (fdmsEnabled && !storeCertAvailable && !fileCertAvailable)
        {
            // Both changes are needed: the local picks the branch below, and PostConfigure runs
            // after the section binding, so every FdmsConfig options consumer sees false.
            fdmsEnabled = false;
            services.PostConfigure<FdmsConfig>(config => config.IsEnabled = false);
        }

        if (fdmsEnabled)
        {
            // Missing keys fall back to these defaults, so with no settings the SDK targets Test
            // with device model version 1.0.
            var fdmsEnvironment = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("Environment"), "Test")!;
            var fdmsDeviceModel = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceName"), "SoltevikSyncEngine")!;
            var fdmsDeviceVersion = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceModelVersionNo"), "1.0")!;
            var certPassword = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey("DeviceCertificatePassword"));

            // Offline queue settings
            var offlineQueueEnabled = configuration.GetValue<bool>(FdmsConfigurationKeys.GetFullKey("OfflineQueue:Enabled"), true);
            var offlineQueueMaxRetries = configuration.GetValue<int>(FdmsConfigurationKeys.GetFullKey("OfflineQueue:MaxRetries"), 10);
            // The interval is turned into a TimeSpan below; the default of 30 becomes a 30-second
            // processing interval.
            var offlineQueueIntervalSeconds = configuration.GetValue<int>(FdmsConfigurationKeys.GetFullKey("OfflineQueue:ProcessingIntervalSeconds"), 30);
            var offlineQueueAutoEnqueue = configuration.GetValue<bool>(FdmsConfigurationKeys.GetFullKey("OfflineQueue:AutoEnqueueOnFailure"), true);

            services.AddFdmsSdk(sdk =>
            {
                // The SDK's own database lives in an fdms subfolder of the same data directory,
                // separate from fiscalization.db.
                sdk.WithStorage(Path.Combine(dataDir, "fdms"), "fdms.db");

                // Only "Production", in any letter case, selects production; any other value,
                // including a misspelling, gets the test setup.
                if (fdmsEnvironment.Equals("Production", StringComparison.OrdinalIgnoreCase))
                    sdk.ForProduction();
                else
                    sdk.ForTest();
                // A configured Fdms:ApiUrl (e.g. a local gateway) overrides the environment's URL.
                var fdmsApiUrl = configuration.GetValue<string>(FdmsConfigurationKeys.GetFullKey(FdmsConfigurationKeys.ApiUrl));
                // This is applied after ForProduction or ForTest, so the configured URL replaces
                // the environment's one.
                if (!string.IsNullOrWhiteSpace(fdmsApiUrl))
                    sdk.WithBaseUrl(fdmsApiUrl);

                sdk.WithDevice(fdmsDeviceModel, fdmsDeviceVersion);

                // When both a store certificate and a file certificate are usable, the store
                // certificate wins.
                if (storeCertAvailable)
                {
                    // Uses the same CurrentUser fallback as the probe, so the SDK opens the store
                    // where the certificate was found.
                    var location = Enum.TryParse<StoreLocation>(certStoreLocation, ignoreCase: true, out var parsedLocation)
                        ? parsedLocation
                        : StoreLocation.CurrentUser;
                    sdk.WithCertificateFromStore(certThumbprint!, StoreName.My, location);
                }
                else if (fileCertAvailable)
                {
                    // A missing password is passed as an empty string.
                    sdk.WithCertificateFromFile(certFilePath!, certPassword ?? string.Empty);
                }

                if (offlineQueueEnabled)
                {
                    sdk.WithOfflineQueue(options =>
                    {
                        options.MaxRetries = offlineQueueMaxRetries;
                        options.ProcessingInterval = TimeSpan.FromSeconds(offlineQueueIntervalSeconds);
                        options.AutoEnqueueOnFailure = offlineQueueAutoEnqueue;
                        // Stops the SDK from starting its own background queue processor, so queue
                        // processing has to be driven by other code.
                        options.RunHostedProcessor = false;
                    });
                }

                sdk.WithDefaultHsCodesForVatPayers();
            });

            services.AddScoped<FdmsCertificateService>();
            services.AddSingleton<IDeviceTaxCatalog, DeviceTaxCatalog>();
            services.AddScoped<IFdmsService, FdmsService>();
            services.AddScoped<IFdmsDayManagementService, FdmsDayManagementServiceAdapter>();

            // On-demand opener for a closed/never-opened day, triggered by the offline-queue
            // processor just before it replays a receipt. A scoped façade that resolves the
            // day from its own scope, so it is safe to depend on from the singleton processor.
            services.AddScoped<IFiscalDayOnDemandOpener, FiscalDayOnDemandOpener>();

            services.AddScoped<FdmsDeviceOverviewService>();
            services.AddScoped<IFiscalDayStateReader, FdmsFiscalDayStateReader>();
            services.AddHostedService<FiscalDayGauge>();
            services.AddScoped<IFiscalIssuerProvider, DeviceFiscalIssuerProvider>();
            services.AddScoped<IFiscalReceiptDirectory, FiscalReceiptDirectory>();
            services.AddScoped<IFiscalReceiptPdfGenerator, FiscalReceiptPdfGenerator>();

            // The outbox handler is contributed by FDMS itself, so every FDMS event — direct or
            // relayed — is recorded without depending on any consuming service.
            services.AddScoped<IOutboxEventHandler, FiscalReceiptSubmissionRecorder>();
            services.AddScoped<OutboxProcessingJob>();

            // The fdms health check and its ready tag exist only in enabled mode, so a disabled
            // host reports no FDMS readiness check.
            services
                .AddHealthChecks()
                .AddCheck<FdmsHealthCheck>("fdms", tags: ["fdms", "fiscalization", "ready"]);
        }
        else
        {
            // Disabled mode still provides these two interfaces, so the fiscal day handlers
            // registered below can be resolved. IFiscalIssuerProvider and the other live services
            // are not registered here.
            services.AddScoped<IFdmsService, DisabledFdmsService>();
            services.AddScoped<IFdmsDayManagementService, DisabledFdmsDayManagementService>();
        }

        // Shared error-logger implementation — every module exposes the interface via its
        // own registrar so handlers across the host can resolve a single contract.
        services.AddScoped<IWorkflowErrorLogger, FiscalizationWorkflowErrorLogger>();

        // Fiscal day handlers
        services.AddScoped<FiscalDayOpenHandler>();
        services.AddScoped<FiscalDayCloseHandler>();
        services.AddScoped<FdmsConfigurationService>();
        services.AddScoped<IFiscalDayCounterCalculationService, FiscalDayCounterCalculationService>();
        services.AddScoped<IFiscalizationHistoryRepository, FiscalizationHistoryRepository>();
        services.AddScoped<IServiceTaxObservationRepository, ServiceTaxObservationRepository>();
        services.AddScoped<EventDispatcher>();
        services.AddScoped<ProcessOutboxHandler>();
        services.AddScoped<FiscalDayManagementJob>();

        // Registered in both modes. The jobs themselves read the possibly downgraded IsEnabled
        // flag.
        services.AddScoped<IRecurringJobRegistrar, FiscalizationJobRegistrar>();

        // Offline fiscal-receipt queue dashboard summary provider
        services.AddWorkflowSummaryProvider<FiscalDayWorkflowSummaryProvider>();
        return services;
    }

    /// <summary>
    /// Returns true only when a certificate with the thumbprint is in the My store of the resolved
    /// location and has a private key. A blank thumbprint returns false without opening any store.
    /// </summary>
    private static bool TryResolveStoreCertificate(string? thumbprint, string? storeLocation)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return false;

        // A value that does not parse falls back to CurrentUser. For example, "localmachine"
        // parses because case is ignored, while "Machine" falls back.
        var location = Enum.TryParse<StoreLocation>(storeLocation, ignoreCase: true, out var parsedLocation)
            ? parsedLocation
            : StoreLocation.CurrentUser;

        try
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);

            // Removes spaces and colons copied from certificate viewers; for example, " AB:CD EF "
            // becomes "ABCDEF".
            var normalizedThumbprint = thumbprint.Trim().Replace(" ", string.Empty).Replace(":", string.Empty);
            // validOnly is false, so an expired or untrusted certificate still counts as a match.
            var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalizedThumbprint, false);
            // Only the first match is checked for a private key.
            return matches.Count > 0 && matches[0].HasPrivateKey;
        }
        catch
        {
            // Any failure to open or search the store counts as no certificate, which leads to the
            // quiet downgrade above rather than a startup error.
            return false;
        }
    }
}
