// Stand-in for Telvonex.GalviTia.Blazor.DependencyInjection (maker's library, not available): gives each Blazor
// circuit the dependency snapshot current when the circuit starts; components subscribe to the aggregator for more.
using Microsoft.Extensions.DependencyInjection;
using Telvonex.GalviTia.Core.Aggregation;

namespace Telvonex.GalviTia.Blazor.DependencyInjection;

public static class GalviTiaBlazorServiceCollectionExtensions
{
    public static IServiceCollection AddGalviTiaBlazor(this IServiceCollection services) =>
        services.AddScoped(sp => sp.GetRequiredService<DependencyStatusAggregator>().Snapshot);
}
