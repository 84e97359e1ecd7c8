using CalvoRia.SharedKernel.Configuration;
using CalvoRia.WebApp.Services.ServiceLifecycle;
using Telvonex.Windows.Host.Abstractions;
using Telvonex.Windows.Host.Configuration;
using Telvonex.Windows.Host.DependencyInjection;

namespace CalvoRia.WebApp.DependencyInjection;

/// <summary>
/// Registers the WebApp's service lifecycle components: the host job loop
/// scoped under "CalvoRia" plus Sync-specific business services.
/// </summary>
internal static class ServiceLifecycleExtensions
{
    /// <summary>
    /// Registers the job host, heartbeat source and management service as one unit; the
    /// configuration is also read inside the settings callback, so the "Heartbeat" section is
    /// looked up when that callback runs.
    /// </summary>
    public static IServiceCollection AddServiceLifecycle(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Wire up host job loop scoped under "CalvoRia"
        services.AddTelvonexWindowsHost("CalvoRia", configuration, settings =>
        {
            // ??= keeps a process name already set, so the default applies only when it is still
            // null.
            settings.JobHostProcessName ??= "CalvoRia.JobHost";

            // Pick up the shared heartbeat staleness threshold from the
            // "Heartbeat" config section.
            var heartbeat = configuration.GetSection("Heartbeat").Get<HeartbeatConfig>();
            // Get returns null when the "Heartbeat" section is absent, leaving the existing
            // threshold untouched.
            if (heartbeat is not null)
            {
                settings.HeartbeatStaleThresholdSeconds = heartbeat.StaleThresholdSeconds;
            }
        });

        // Register Sync-specific heartbeat source
        services.AddSingleton<IHostHeartbeatSource, SyncHeartbeatSource>();
        // The heartbeat it reads: Hangfire's job loop runs in this process, so the web app records it.
        services.AddHostedService<JobHostHeartbeatService>();

        // Business logic
        services.AddSingleton<ServiceManagementService>();

        return services;
    }
}
