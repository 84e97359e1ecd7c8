using CalvoRia.SharedKernel.Events;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Defines a handler contract to respond to <see cref="IIntegrationEvent" />s.
/// </summary>
/// <typeparam name="TEvent">The event to handle</typeparam>
public interface IIntegrationEventHandler<in TEvent>
    where TEvent : IIntegrationEvent
{
    /// <summary>
    /// Processes the passed-in <paramref name="event" />.
    /// </summary>
    public Task HandleAsync(TEvent @event, CancellationToken cancellationToken = default);
}
