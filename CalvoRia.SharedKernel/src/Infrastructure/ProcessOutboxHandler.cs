using System.Reflection;
using System.Text.Json;
using CalvoRia.SharedKernel.Events;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure;

/// <summary>
/// Processes outbox messages by deserializing and dispatching domain events and integration events
/// </summary>
/// <remarks>
/// This handler is responsible for:
/// 1. Deserializing outbox message content back into domain event objects
/// 2. Dispatching events through the event dispatcher mediator
/// 3. Tracking processing status and retry attempts
/// 4. Handling deserialization failures with dead-letter mechanism
/// </remarks>
public class ProcessOutboxHandler
{
    private readonly EventDispatcher _eventDispatcher;
    private readonly IIntegrationEventTypeRegistry _eventTypeRegistry;
    private readonly ILogger<ProcessOutboxHandler> _logger;
    /// <summary>
    /// Property names are read as camelCase and case-sensitively, so content written with other
    /// naming leaves those properties at their defaults instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ProcessOutboxHandler(
        EventDispatcher eventDispatcher,
        IIntegrationEventTypeRegistry eventTypeRegistry,
        ILogger<ProcessOutboxHandler> logger)
    {
        _eventDispatcher = eventDispatcher;
        _eventTypeRegistry = eventTypeRegistry;
        _logger = logger;
    }

    /// <summary>
    /// Processes a collection of outbox messages and dispatches them to their respective handlers
    /// </summary>
    /// <param name="messages">Outbox messages to process</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async task</returns>
    public async Task ProcessMessagesAsync(
        IEnumerable<OutboxMessage> messages,
        CancellationToken cancellationToken = default)
    {
        foreach (var message in messages)
        {
            // Each message gets its own try, so one failure never stops the rest of the batch from
            // being processed.
            try
            {
                _logger.LogDebug("Processing outbox message {MessageId} of type {EventType}",
                    message.Id, message.Type);

                // 1. Deserialize the message content back into an object
                // The stored type name may be assembly-qualified; only the part before the first comma is used
                var typeName = message.Type.Split(',')[0].Trim();
                // The lookup uses the trimmed short name, so "Ns.OrderShipped, Ns.Events" is
                // looked up as "Ns.OrderShipped". An unknown type is stamped processed with an
                // error at once and does not count toward RetryCount.
                var eventType = _eventTypeRegistry.GetType(typeName);
                if (eventType == null)
                {
                    _logger.LogError(
                        "Could not resolve event type '{EventType}' from registry for message {MessageId}",
                        message.Type, message.Id);
                    message.Error = $"Could not resolve event type from registry: {message.Type}";
                    message.ProcessedOnUtc = DateTimeOffset.UtcNow;
                    continue;
                }

                var eventData = JsonSerializer.Deserialize(
                    message.Content,
                    eventType,
                    _jsonOptions);

                // Deserialize returns null only when the content is the JSON literal null, and
                // that is closed out like an unknown type. Malformed JSON throws instead and goes
                // through the retry path below.
                if (eventData == null)
                {
                    _logger.LogError(
                        "Failed to deserialize event {EventType} for message {MessageId}",
                        message.Type, message.Id);
                    message.Error = "Failed to deserialize event content";
                    message.ProcessedOnUtc = DateTimeOffset.UtcNow;
                    continue;
                }

                // 2. Dispatch the event through the mediator using reflection
                var dispatchMethod = typeof(EventDispatcher)
                    .GetMethod(nameof(EventDispatcher.DispatchAsync))
                    ?.MakeGenericMethod(eventType);

                // DispatchAsync is generic over the event type, which is only known at run time
                // here, so the method is closed over it with MakeGenericMethod.
                if (dispatchMethod == null)
                {
                    _logger.LogError(
                        "Could not find DispatchAsync method for event type {EventType}",
                        eventType.Name);
                    message.Error = "Could not find DispatchAsync method";
                    message.ProcessedOnUtc = DateTimeOffset.UtcNow;
                    continue;
                }

                // If the invoked method does not return a Task, nothing is awaited and the message
                // is still marked processed.
                var dispatchTask = dispatchMethod.Invoke(_eventDispatcher, new[] { eventData, cancellationToken }) as Task;
                if (dispatchTask != null)
                {
                    await dispatchTask;
                }

                // 3. Mark as successfully processed
                message.ProcessedOnUtc = DateTimeOffset.UtcNow;
                // Clears any error left by an earlier failed attempt.
                message.Error = null;

                _logger.LogInformation(
                    "Successfully processed outbox message {MessageId} of type {EventType}",
                    message.Id, eventType.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to process outbox message {MessageId}. This was attempt #{RetryCount}.",
                    message.Id,
                    message.RetryCount + 1);

                message.Error = ex.Message;
                // ProcessedOnUtc stays unset here, so the message remains pending. Counting from
                // 0, the fifth failure takes RetryCount to 5 and stamps it, so at most five
                // attempts are made.
                message.RetryCount++;

                // Mark as permanently failed after 5 attempts
                if (message.RetryCount >= 5)
                {
                    message.ProcessedOnUtc = DateTimeOffset.UtcNow; // Dead letter
                    _logger.LogCritical(
                        "Outbox message {MessageId} has failed {MaxRetries} times and will not be retried further.",
                        message.Id, 5);
                }
            }
        }
    }
}
