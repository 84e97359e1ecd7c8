using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.Modules.Payments.Infrastructure;

/// <summary>
/// Picks the active ERP's keyed implementation of a feed (keyed by provider name, as the plug-ins register them),
/// else the module's Unsupported fallback registered under <see cref="FallbackKey"/>.
/// </summary>
internal static class ActiveErpFeed
{
    public static readonly string FallbackKey = ActiveErpProvider.None.ToString();

    public static T Resolve<T>(IServiceProvider services) where T : class
    {
        var key = services.GetService<IActiveErp>()?.ProviderKey;
        return (key is null ? null : services.GetKeyedService<T>(key)) ?? services.GetRequiredKeyedService<T>(FallbackKey);
    }
}
