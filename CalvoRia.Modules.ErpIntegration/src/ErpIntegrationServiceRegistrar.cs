using CalvoRia.Modules.ErpIntegration.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.Modules.ErpIntegration;

/// <summary>
/// Service registrar for ERP Integration module.
/// Registers the IErpService adapter that delegates to keyed implementations.
/// </summary>
internal sealed class ErpIntegrationServiceRegistrar : IModuleServiceRegistrar
{
    /// <inheritdoc />
    public int Priority => 5;

    /// <inheritdoc />
    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // Register all plugin implementations as keyed services
        services.AddErpPlugins(configuration, null);
        
        // The adapter reads these settings through IOptionsMonitor, so later changes to this
        // section reach it without rebuilding the container.
        services.Configure<ErpSettings>(configuration.GetSection("ErpSettings"));

        // Register the adapter IErpService that routes calls to the active keyed implementation
        services.AddScoped<ErpServiceAdapter>();
        // IErpService forwards to the same scoped adapter instance, so both registrations share
        // one cache per scope. Registering the adapter type directly as IErpService would create a
        // second, separately cached instance.
        services.AddScoped<IErpService>(sp => sp.GetRequiredService<ErpServiceAdapter>());

        return services;
    }
}
