// Stand-in for nopCommerce's Nop.Core.Caching: the static cache and the locker, kept in memory.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public class CacheKey(string key)
{
    public string Key { get; } = key;
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
}

public interface ILocker
{
    /// <summary>Runs the action under a lock on the resource; false when the resource is already held.</summary>
    Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
}

public class MemoryCacheManager : IStaticCacheManager, ILocker
{
    private readonly ConcurrentDictionary<string, object> _items = new();
    private readonly Dictionary<string, DateTime> _locks = new();

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
        new(string.Format(cacheKey.Key, cacheKeyParameters));

    /// <summary>
    /// Entries added here stay until RemoveAsync deletes them. nopCommerce's cache instead keeps an
    /// entry only for the key's cache time, and skips caching when that time is zero.
    /// </summary>
    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => Task.FromResult((T)_items.GetOrAdd(key.Key, _ => acquire()));

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _items.TryRemove(string.Format(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }

    public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
    {
        lock (_locks)
        {
            if (_locks.TryGetValue(resource, out var until) && until > DateTime.UtcNow)
                return false;
            _locks[resource] = DateTime.UtcNow + expirationTime;
        }

        try
        {
            await action();
            return true;
        }
        finally
        {
            lock (_locks)
                _locks.Remove(resource);
        }
    }
}
