using System.Collections.Concurrent;

namespace CalvoRia.SharedKernel.Events;

/// <summary>
/// Marker for events that cross module boundaries through a module's outbox.
/// </summary>
public interface IIntegrationEvent;

/// <summary>
/// Resolves the stored outbox type name (the full name, without assembly) back to its event type.
/// </summary>
public interface IIntegrationEventTypeRegistry
{
    Type? GetType(string fullName);
}

/// <summary>
/// Finds <see cref="IIntegrationEvent"/> types in the loaded assemblies; a name not found is looked
/// up again on the next call, so modules loaded later are seen.
/// </summary>
public sealed class IntegrationEventTypeRegistry : IIntegrationEventTypeRegistry
{
    private readonly ConcurrentDictionary<string, Type> _types = new(StringComparer.Ordinal);

    public Type? GetType(string fullName)
    {
        if (_types.TryGetValue(fullName, out var type))
            return type;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] candidates;
            try { candidates = assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { candidates = ex.Types.OfType<Type>().ToArray(); }

            foreach (var candidate in candidates)
            {
                if (candidate is { IsAbstract: false, FullName: not null } && typeof(IIntegrationEvent).IsAssignableFrom(candidate))
                    _types.TryAdd(candidate.FullName, candidate);
            }
        }

        return _types.GetValueOrDefault(fullName);
    }
}
