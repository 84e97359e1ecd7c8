// Stand-in for Telvonex.Axiom's registration (maker's library, not available): AddAxiom registers the services the
// Axiom components share in a Blazor circuit, i.e. the toast queue.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Telvonex.Axiom.Components.Feedback;

namespace Telvonex.Axiom;

public static class AxiomServiceCollectionExtensions
{
    public static IServiceCollection AddAxiom(this IServiceCollection services)
    {
        services.TryAddScoped<ToastService>();
        return services;
    }
}
