using Hangfire;
using Hangfire.Dashboard;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Logging;
using CalvoRia.WebApp.Components;
using CalvoRia.WebApp.DependencyInjection;
using CalvoRia.WebApp.Infrastructure;
using CalvoRia.WebApp.Hubs;
using CalvoRia.WebApp.Jobs;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Testing;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.Modules.Fiscalization.Services;
using Telvonex.Axiom;
using Telvonex.Observability;
using Telvonex.GalviTia.Blazor.DependencyInjection;
using Telvonex.GalviTia.Core.Endpoints;
using Telvonex.GalviTia.Core.Hosting;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using CalvoRia.Modules.Payments.Services;
using Serilog;

namespace CalvoRia.WebApp;

/// <summary>
/// Builds CalvoRia inside a <b>Windows Service host</b> — Kestrel + SignalR/Blazor, listening on port 7080
/// unless Kestrel endpoints are configured explicitly.
/// </summary>
public static class SyncWebApp
{
    /// <summary>
    /// Builds the sync web host. <paramref name="configure"/> lets a host project add its own registrations
    /// to the builder; it runs right after the builder is created, before the base registrations.
    /// </summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        // Set before any HttpClient handler exists so outgoing calls can use HTTP/2 over plain
        // http; switches read after a handler is created may not take effect.
        AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

        // Bootstrap logger so startup issues are captured before the host is built
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateBootstrapLogger();

        Log.Information("Starting CalvoRia Web App...");

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(SyncWebApp).Assembly.GetName().Name,   // disambiguates the staticwebassets manifest
            ContentRootPath = AppContext.BaseDirectory                      // content (incl. staticwebassets.endpoints.json) lives in the install dir
        });

        // Runs before every base registration below, so where a service is resolved singly, a
        // later base registration of the same type wins over one added here, and configuration
        // sources added here rank below the override, in-memory and config.json layers.
        configure?.Invoke(builder);

        // ---------------------------------------------------------------
        // Windows Service host integration
        // ---------------------------------------------------------------
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "CalvoRia";
        });

        // Configure Kestrel endpoints explicitly: the Kestrel:Endpoints section wins when present,
        // otherwise the default listener on port 7080 is used.
        builder.WebHost.ConfigureKestrel((context, options) =>
        {
            var kestrel = context.Configuration.GetSection("Kestrel");
            // A Kestrel section holding only limits or certificates, without Endpoints, still
            // falls through to the default listener.
            if (kestrel.Exists() && kestrel.GetSection("Endpoints").Exists())
            {
                options.Configure(kestrel);
                // Returning keeps the default listener from being bound alongside the configured
                // endpoints.
                return;
            }

            // No override: default listener on :7080.
            DefaultListener.Listen(options, context.Configuration, 7080);
        });

        // Restrict the accepted request Host values (see LoopbackHostFiltering).
        CalvoRia.WebApp.Infrastructure.LoopbackHostFiltering.AddLoopbackHostFiltering(builder.Services);

        // Production overrides from %ProgramData%: optional, layered in right after the base appsettings.
        var productionOverride = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Software", "CalvoRia", "appsettings.Production.json");
        // Checked once at startup: a file created later is never picked up until restart, even
        // with reloadOnChange.
        if (File.Exists(productionOverride))
        {
            builder.Configuration.AddJsonFile(productionOverride, optional: true, reloadOnChange: true);
        }

        var dataFolderPath = builder.Configuration.ResolveDataDirectory();
        var dbConnectionString = builder.Configuration.GetConnectionString("DefaultConnection")!.NormalizeSqliteConnectionString(dataFolderPath, "soltevik.db");
        var hangfireConnectionString = builder.Configuration.GetConnectionString("HangfireConnection")!.NormalizeSqliteConnectionString(dataFolderPath, "hangfire.db");
        var paymentsConnectionString = builder.Configuration.GetConnectionString("PaymentsConnection")!.NormalizeSqliteConnectionString(dataFolderPath, "payments.db");
        var statementsConnectionString = builder.Configuration.GetConnectionString("StatementsConnection")!.NormalizeSqliteConnectionString(dataFolderPath, "statements.db");
        var fiscalizationConnectionString = builder.Configuration.GetConnectionString("FiscalizationConnection")!.NormalizeSqliteConnectionString(dataFolderPath, "fiscalization.db");

        // The Hangfire database file is the Data Source of its normalized connection string
        var hangfireDbPath = hangfireConnectionString
            .Replace("Data Source=", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Split(';')[0]
            .Trim();

        // Feed normalized connection strings back to the configuration map so down-stream services resolve identically
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = dbConnectionString,
            ["ConnectionStrings:PaymentsConnection"] = paymentsConnectionString,
            ["ConnectionStrings:StatementsConnection"] = statementsConnectionString,
            ["ConnectionStrings:FiscalizationConnection"] = fiscalizationConnectionString,
        });

        // Layer the persisted shared config.json from the data folder into the configuration pipeline.
        var sharedConfigFilePath = Path.Combine(dataFolderPath, "config.json");
        // Added after the in-memory connection strings, so keys in config.json override them and
        // everything earlier.
        builder.Configuration.AddJsonDpapiConfiguration(sharedConfigFilePath);

        // Resolve the observability identity from the layered config before any logging consumer resolves it.
        BillerObservabilityIdentity.OfferFromConfiguration(builder.Configuration);

        // writeToProviders false sends logs only through Serilog, not also through the Microsoft
        // logging providers.
        builder.Host.UseSerilog((context, services, configuration) =>
        {
            var logsDirectory = dataFolderPath.ResolveLogsDirectory();

            // With rollOnFileSizeLimit false, a day's file that reaches 1 GB stops receiving
            // events until the next day's file; 30 retained daily files keep about a month.
            configuration
                .ReadFrom.Configuration(context.Configuration)
                .ReadFrom.Services(services)
                .Enrich.FromLogContext()
                .Destructure.With<SensitiveDataDestructuringPolicy>()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    path: Path.Combine(logsDirectory, "webapp-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB
                    rollOnFileSizeLimit: false,
                    shared: true, // allows other processes to write the same log file
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                // Ship the same logs to the configured Telvonex observability backends.
                .WriteToTelvonexObservability(context.Configuration, "calvoria", "CalvoRia");
        }, writeToProviders: false);

        // Console logger for bootstrap-time registrations, because we don't have the full DI container yet.
        var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
        var logger = loggerFactory.CreateLogger("ModuleDiscovery");

        // The bridge URL is a delegate, so it is read from configuration on each call and falls
        // back to the default of a fresh config object when the key is absent.
        if (OperatingSystem.IsWindows())
        {
            // Sage bridge status page, bound to the same bridge URL the Sage ERP plugin connects to.
            Telvonex.SagePastel.Bridge.Web.SageBridgeStatusServiceCollectionExtensions.AddSageBridgeStatusPage(
                builder.Services,
                o => o.HostBridgeUrl = () => builder.Configuration[CalvoRia.ErpPlugin.Sage.Configuration.SageConfigurationKeys.GetFullKey("BridgeUrl")]
                                          ?? new CalvoRia.ErpPlugin.Sage.Configuration.SageConfig().BridgeUrl);
        }

        // GalviTia: Axiom-backed availability monitoring with the alert observer, plus its Blazor UI.
        builder.Services.AddAxiom().AddGalviTia(options =>
        {
            options.DefaultInterval = TimeSpan.FromSeconds(30);
            // At the 30-second default interval, five minutes spans ten checks.
            options.TransitionDebounce = TimeSpan.FromMinutes(5);
            options.RegisterObserver<HealthChecks.AlertServiceObserver>();
        }).AddGalviTiaBlazor();

        // Hangfire storage maintenance runs before the application hosts the storage.
        using (var maintenanceFactory = LoggerFactory.Create(logging => logging.AddSerilog(Log.Logger)))
        {
            // Uses the bootstrap logger because the Serilog host logger does not exist yet; must
            // run before the storage is registered on the same file below.
            HangfireStorageMaintenance.EnsureHealthy(
                hangfireDbPath,
                maintenanceFactory.CreateLogger(nameof(HangfireStorageMaintenance)));
        }

        // Takes the same path that maintenance just checked, so both work on one file.
        builder.Services.AddBlazorServices(hangfireDbPath);
        builder.Services.AddSingleton<IHostedService>(sp =>
            new HangfireWalMaintenanceService(
                hangfireDbPath,
                sp.GetRequiredService<ILogger<HangfireWalMaintenanceService>>()));

        // Configuration Management, backed by the data folder.
        builder.Services.AddConfigurationManagement(dataFolderPath);

        // Job Hosting & Scheduling
        builder.Services.AddJobHosting(builder.Configuration, logger);

        // Monitoring & Data Management
        builder.Services.AddMonitoringServices(builder.Configuration);

        // Service-to-Service Integrations
        builder.Services.AddIntegrations();

        // Feature & Lifecycle Management
        builder.Services.AddFeatures();
        builder.Services.AddServiceLifecycle(builder.Configuration);

        // System Telemetry
        builder.AddTelemetry();

        // Manual operations
        builder.Services.AddManualOperations(builder.Configuration);

        // Test/demonstration seam: fake payment-provider settings when configured.
        builder.Services.AddFakeProvidersIfConfigured(builder.Configuration);

        // Validate DI graph in Development
        if (builder.Environment.IsDevelopment())
        {
            // Development only: ValidateOnBuild makes Build throw when a registration cannot be
            // resolved, and ValidateScopes rejects scoped services taken from the root.
            builder.Host.UseDefaultServiceProvider(options =>
            {
                options.ValidateScopes = true;
                options.ValidateOnBuild = true;
            });
        }

        // -----------------------------
        // Build App
        // -----------------------------
        var app = builder.Build();
        var startupLogger = app.Services.GetRequiredService<ILogger<App>>();
        // GetRequiredService throws if no registry is registered, stopping startup here.
        var moduleRegistry = app.Services.GetRequiredService<IModuleRegistry>();

        startupLogger.LogInformation("=== Module Discovery Results ===");
        foreach (var module in moduleRegistry.GetEnabledModules())
        {
            startupLogger.LogInformation("  {ModuleName} v{Version} ({Assembly})",
                module.Name, module.Version, module.AssemblyName);
        }

        var erpPlugins = app.Services.GetRequiredService<SharedKernel.DependencyInjection.IErpPluginInfo>();
        startupLogger.LogInformation("=== ERP Plugin Discovery Results ===");
        startupLogger.LogInformation("  Discovered: {Providers}", string.Join(", ", erpPlugins.DiscoveredProviders));
        startupLogger.LogInformation("  Active: {ActiveProvider}", erpPlugins.ActiveProvider);

            // Report the enforced host-filtering posture once the app exists.
            CalvoRia.WebApp.Infrastructure.LoopbackHostFiltering.LogHostFilteringPosture(app);

            // Loopback-only gate, unless remote access is explicitly allowed.
            CalvoRia.WebApp.Infrastructure.LoopbackOnlyGate.UseLoopbackOnlyUnlessAllowed(app);

            // Configure the HTTP request pipeline
            if (!app.Environment.IsDevelopment())
            {
                // Registered first so it also catches exceptions from the middleware added after
                // it.
                app.UseExceptionHandler("/Error", createScopeForErrors: true);

                // Only enforce HTTPS redirection when an HTTPS endpoint is actually configured; HTTP-only
                // deployments would otherwise fail with: "Unable to configure HTTPS endpoint. No server
                // address or port was configured."
                bool httpsConfigured = app.Configuration.GetSection("Kestrel:Endpoints:Https").Exists();
                // Only an endpoint named exactly Https enables HSTS and redirection; an HTTPS
                // endpoint under another name does not.
                if (httpsConfigured)
                {
                    app.UseHsts();
                    app.UseHttpsRedirection();
                }
            }

            // Static files are served before routing, so they skip endpoint routing and the
            // dashboard.
            app.UseStaticFiles();
            app.UseRouting();

            // Hangfire Dashboard: local requests only, unless remote access is explicitly allowed.
            var dashboardAuthorization = app.Configuration.GetValue<bool>(SecurityConfigurationKeys.GetFullKey("HangfireDashboardAllowRemote"))
                ? Array.Empty<IDashboardAuthorizationFilter>()
                : new IDashboardAuthorizationFilter[] { new LocalRequestsOnlyAuthorizationFilter() };
            // With the remote flag set the filter list is empty, which Hangfire treats as no
            // restriction; IsReadOnlyFunc returning false lets dashboard users trigger and delete
            // jobs.
            app.UseHangfireDashboard("/hangfire", new DashboardOptions
            {
                Authorization = dashboardAuthorization,
                DisplayStorageConnectionString = false,
                IsReadOnlyFunc = _ => false
            });

            // Must sit after UseRouting and before the component endpoints so form posts are
            // validated.
            app.UseAntiforgery();

            // MapStaticAssets needs the staticwebassets.endpoints.json manifest; map it only when present.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, $"{typeof(SyncWebApp).Assembly.GetName().Name}.staticwebassets.endpoints.json")))
            {
                // MapStaticAssets fails at startup without the manifest, hence the existence
                // check.
                app.MapStaticAssets();
            }
            app.MapRazorComponents<App>()
                .AddInteractiveServerRenderMode();

            // Observability endpoints.
            app.MapTelvonexObservabilityEndpoints();

            app.MapHub<SyncOperationsHub>("/hubs/operations");

            // GalviTia: observable availability (core endpoints).
            app.MapGalviTiaEndpoints();

            app.MapGet("/api/diagnostics/export", async (IDiagnosticExportService diagnostics, CancellationToken ct) =>
            {
                var bytes = await diagnostics.GenerateBundleAsync(ct);
                // The whole bundle is held in memory before sending; the file name uses local
                // server time.
                return Results.File(bytes, "application/zip", $"diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            });

// Fiscalisation: re-issue the fiscal receipt of a transaction as PDF. 503 when this host has no
// fiscalisation, 404 when no receipt exists for the transaction.
app.MapGet("/api/fiscal-receipts/{transactionId}/pdf", async (string transactionId, IServiceProvider services, CancellationToken ct) =>
{
    // Resolved optionally rather than as a handler parameter so the route still maps on hosts
    // without fiscalisation.
    var renderer = services.GetService<IFiscalReceiptPdfGenerator>();
    if (renderer is null)
    {
        return Results.Problem(
            "Fiscalisation is not enabled on this host, so there are no fiscal receipts to reissue.",
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    var document = await renderer.RenderAsync(transactionId, ct);
    // Only the first error decides the status: NotFound gives 404, every other error type 500.
    return document.Match(
        pdf => Results.File(pdf.Content, "application/pdf", pdf.FileName),
        errors => errors[0].Type switch
        {
            ErrorOr.ErrorType.NotFound => Results.Problem(errors[0].Description, statusCode: StatusCodes.Status404NotFound),
            _ => Results.Problem(errors[0].Description, statusCode: StatusCodes.Status500InternalServerError),
        });
});

return app;
    }
}
