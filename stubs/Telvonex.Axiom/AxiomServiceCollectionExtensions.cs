// Stand-in for Telvonex.Axiom's registration (maker's library, not available). The stand-in's components keep no
// shared state and need no services, so AddAxiom has nothing to add; it keeps the caller's chain.
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Axiom;

public static class AxiomServiceCollectionExtensions
{
    public static IServiceCollection AddAxiom(this IServiceCollection services) => services;
}
