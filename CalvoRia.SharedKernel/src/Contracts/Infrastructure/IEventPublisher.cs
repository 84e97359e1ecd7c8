using CalvoRia.SharedKernel.Events;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Publishes 'integration' events to all registered <see cref="IIntegrationEventHandler{TEvent}" />s.
/// </summary>
public interface IEventPublisher
{
    /// <summary>
    /// Delivers the 'integration event' to all registered handlers.
    /// </summary>
    public void Publish<TEvent>(TEvent integrationEvent) where TEvent : IIntegrationEvent;
}

/// <summary>
/// Publishes into the outbox of one module's <typeparamref name="TDbContext"/>, so the event is
/// saved with that context's next SaveChanges.
/// </summary>
public interface IEventPublisher<TDbContext> : IEventPublisher;
