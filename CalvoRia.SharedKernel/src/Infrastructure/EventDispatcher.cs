/*
 * Fans an integration event out to every handler the service provider has registered for
 * IIntegrationEventHandler of TEvent, calling HandleAsync by reflection. Handlers run one at a
 * time in resolution order, each awaited before the next starts. An exception from one handler is
 * logged and swallowed, so later handlers still run and the caller never sees it.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.SharedKernel.Infrastructure;

public class EventDispatcher(IServiceProvider serviceProvider, ILogger<EventDispatcher> logger)
{
    public async Task DispatchAsync<TEvent>(TEvent @event, CancellationToken cancellationToken = default)
        where TEvent : Events.IIntegrationEvent
    {
        logger.LogDebug("Dispatching event {EventType}", typeof(TEvent).Name);
        
        // The lookup is keyed on the compile-time TEvent, not the event's runtime type, so a call
        // typed as a base event type finds only handlers registered for that base type.
        var handlerType = typeof(IIntegrationEventHandler<>).MakeGenericType(typeof(TEvent));
        var handlers = serviceProvider.GetServices(handlerType).ToArray();
        
        if (handlers.Length == 0)
        {
            logger.LogWarning("No handlers registered for event {EventType}", typeof(TEvent).Name);
            return;
        }
        
        logger.LogInformation("Found {HandlerCount} handler(s) for event {EventType}", 
            handlers.Length, typeof(TEvent).Name);
        
        foreach (var handler in handlers)
        {
            try
            {
                // The method is taken from the closed interface rather than the handler's class,
                // so it also reaches handlers that implement HandleAsync explicitly.
                var method = handlerType.GetMethod(nameof(IIntegrationEventHandler<Events.IIntegrationEvent>.HandleAsync));
                if (method is null) continue;
                
                var taskObj = method.Invoke(handler, [@event, cancellationToken]);
                if (taskObj is not Task task) continue;
                
                await task;
                logger.LogDebug("Handler {HandlerType} successfully processed event {EventType}", 
                    handler?.GetType().Name, typeof(TEvent).Name);
            }
            catch (Exception ex)
            {
                // We log errors per handler so one failing subscriber doesn't crash the publisher or other handlers.
                logger.LogError(ex,
                    "Handler {HandlerType} failed to process event {EventType}",
                    handler?.GetType().Name,
                    typeof(TEvent).Name);
            }
        }
    }
}
