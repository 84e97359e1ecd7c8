using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Telvonex.FDMS.Contracts.Abstractions;

namespace Telvonex.FDMS.DependencyInjection;

/// <summary>
/// In-process <see cref="ICacheProvider"/> over <see cref="MemoryCache"/>. Keys that name a device carry its id as a
/// ':'-separated segment (e.g. "config:42"), which is what <see cref="InvalidateDevice"/> matches.
/// </summary>
internal sealed class MemoryCacheProvider : ICacheProvider, IDisposable
{
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());
    private readonly ConcurrentDictionary<string, byte> _keys = new();

    public T? Get<T>(string key) where T : class => _cache.Get(key) as T;

    public void Set<T>(string key, T value, TimeSpan ttl) where T : class
    {
        _cache.Set(key, value, ttl);
        _keys[key] = 0;
    }

    public void Remove(string key)
    {
        _cache.Remove(key);
        _keys.TryRemove(key, out _);
    }

    public void InvalidateDevice(int deviceId)
    {
        var id = deviceId.ToString();
        foreach (var key in _keys.Keys.Where(k => k.Split(':').Contains(id)))
            Remove(key);
    }

    public void Clear()
    {
        _cache.Clear();
        _keys.Clear();
    }

    public void Dispose() => _cache.Dispose();
}
