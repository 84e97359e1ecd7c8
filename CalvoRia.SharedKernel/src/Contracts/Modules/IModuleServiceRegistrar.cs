using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Handles service registration for a module.
/// </summary>
public interface IModuleServiceRegistrar
{
    /// <summary>
    /// Register all services required by this module
    /// </summary>
    IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>
    /// Optional priority for registration order (higher numbers load later)
    /// </summary>
    int Priority => 100;
}
