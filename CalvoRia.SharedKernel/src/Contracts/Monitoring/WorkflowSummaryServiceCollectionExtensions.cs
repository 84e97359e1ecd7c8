/*
 * Registers workflow summary providers as scoped services, so several providers can be resolved
 * together as an IEnumerable of IWorkflowSummaryProvider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CalvoRia.SharedKernel.Contracts.Monitoring;

public static class WorkflowSummaryServiceCollectionExtensions
{
    public static IServiceCollection AddWorkflowSummaryProvider<TProvider>(this IServiceCollection services)
        where TProvider : class, IWorkflowSummaryProvider
    {
        // TryAddEnumerable skips an implementation type that is already registered, so calling
        // this twice with the same TProvider adds it only once.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IWorkflowSummaryProvider, TProvider>());
        return services;
    }
}
