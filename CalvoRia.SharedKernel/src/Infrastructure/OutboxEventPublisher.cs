/*
 * Stages an integration event as an OutboxMessage row in the caller's DbContext without saving it,
 * so the caller's own SaveChanges commits the row together with their other changes. The event is
 * serialized to camel-case JSON under its runtime type. The DbSet is found by reflection on an
 * OutboxMessages property at every call.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using System.Text.Json;

namespace CalvoRia.SharedKernel.Infrastructure;

public class OutboxEventPublisher<TDbContext> : IEventPublisher<TDbContext>
    where TDbContext : DbContext
{
    private readonly TDbContext _dbContext;

    public OutboxEventPublisher(TDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public void Publish<TEvent>(TEvent integrationEvent)
        where TEvent : IIntegrationEvent
    {
        ArgumentNullException.ThrowIfNull(integrationEvent);

        // Serialization and the stored type name below both follow the event's runtime type.
        var eventType = integrationEvent.GetType();
        var jsonContent = JsonSerializer.Serialize(integrationEvent, eventType, _jsonOptions);
        
        // Stores the namespace-qualified type name plus the assembly's simple name, without
        // version or culture.
        var typeName = $"{eventType.FullName}, {eventType.Assembly.GetName().Name}";

        var outboxMessage = new OutboxMessage
        {
            Type = typeName,
            Content = jsonContent,
            OccurredOnUtc = DateTimeOffset.UtcNow
        };

        // Ensure this is configured in the consuming DbContext:
        // public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
        var dbContextType = _dbContext.GetType();
        var outboxMessagesProperty = dbContextType.GetProperty("OutboxMessages");

        if (outboxMessagesProperty is null)
        {
            throw new InvalidOperationException(
                $"DbContext {typeof(TDbContext).Name} does not have an OutboxMessages property. " +
                $"Ensure the DbContext contains: public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();");
        }

        // The as cast yields null when OutboxMessages exists but is not a DbSet<OutboxMessage>,
        // and that case gets its own error.
        var dbSet = outboxMessagesProperty.GetValue(_dbContext) as DbSet<OutboxMessage>;
        
        if (dbSet is null)
        {
            throw new InvalidOperationException(
                $"Unable to retrieve OutboxMessages DbSet from {typeof(TDbContext).Name}");
        }

        // Add only marks the row as Added in the change tracker; nothing reaches the database
        // until the context is saved.
        dbSet.Add(outboxMessage);
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
