/*
 * Keeps configuration definitions in a concurrent dictionary keyed case-insensitively, so "Foo"
 * and "foo" name the same entry. Upsert replaces any entry with that key. Reads return newly built
 * lists. Prefix deletion first collects the matching keys, then removes them one at a time.
 */
using System.Collections.Concurrent;
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Thread-safe in-memory store for configuration definitions,
/// keyed case-insensitively by definition key.
/// </summary>
public class InMemoryConfigurationDefinitionStore
{
    private readonly ConcurrentDictionary<string, ConfigurationDefinition> _dict = new(StringComparer.OrdinalIgnoreCase);

    public void Upsert(ConfigurationDefinition definition)
    {
        _dict[definition.Key] = definition;
    }

    public ConfigurationDefinition? Get(string key)
    {
        _dict.TryGetValue(key, out var result);
        return result;
    }

    public IReadOnlyList<ConfigurationDefinition> GetAll()
    {
        return _dict.Values.ToList();
    }

    public IReadOnlyList<ConfigurationDefinition> GetByCategory(string category)
    {
        return _dict.Values
            .Where(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public int DeleteByPrefix(string prefix)
    {
        var keysToDelete = _dict.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        int deleted = 0;
        foreach (var key in keysToDelete)
        {
            // The matching keys are copied to a list before removal. A key that another call
            // removes in the meantime fails TryRemove and is not counted, so three matches with
            // one already gone returns 2.
            if (_dict.TryRemove(key, out _))
                deleted++;
        }
        return deleted;
    }
}
