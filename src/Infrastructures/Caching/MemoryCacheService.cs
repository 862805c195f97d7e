/*
 * Implements the cache service over an injected IMemoryCache and keeps its own set of written
 * keys, since IMemoryCache cannot enumerate its entries. Set and GetOrCreateAsync store the entry
 * with an eviction callback and then record the key. The callback drops the key again when the
 * entry expires or is removed. Remove, RemoveByPrefix and Clear delete from both the cache and the
 * key set, and GetAllKeys returns a snapshot copy of that set.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;

namespace Soldevel.BackEnd.Infrastructures.Caching
{
    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _cache;
        /// <summary>
        /// Used as a concurrent set: only the keys matter, and the byte value is always 0.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _keys = new();

        public MemoryCacheService(IMemoryCache cache)
        {
            _cache = cache;
        }

        public T? Get<T>(string key)
        {
            // A missing key and a stored value of another type both yield default(T).
            return _cache.TryGetValue(key, out T? value) ? value : default;
        }

        public async Task<T> GetOrCreateAsync<T>(
            string key,
            Func<Task<T>> factory,
            TimeSpan? absoluteExpiration = null,
            TimeSpan? slidingExpiration = null,
            CacheItemPriority priority = CacheItemPriority.Normal)
        {
            // A stored null counts as a miss, so the factory runs again for that key.
            if (_cache.TryGetValue(key, out T? cached) && cached != null)
                return cached;

            var value = await factory();

            var options = new MemoryCacheEntryOptions
            {
                Priority = priority
            };

            if (absoluteExpiration.HasValue)
                options.SetAbsoluteExpiration(absoluteExpiration.Value);

            if (slidingExpiration.HasValue)
                options.SetSlidingExpiration(slidingExpiration.Value);

            options.RegisterPostEvictionCallback((k, _, reason, _) =>
            {
                // Setting an existing key fires the old entry's callback with Replaced. Skipping
                // removal in that case keeps the key tracked while the new entry is still cached.
                if (reason != EvictionReason.Replaced)
                    _keys.TryRemove(k.ToString()!, out _);
            });

            _cache.Set(key, value, options);
            _keys.TryAdd(key, 0);
            return value;
        }

        public void Set<T>(
            string key,
            T value,
            TimeSpan? absoluteExpiration = null,
            TimeSpan? slidingExpiration = null,
            CacheItemPriority priority = CacheItemPriority.Normal)
        {
            var options = new MemoryCacheEntryOptions
            {
                Priority = priority
            };

            if (absoluteExpiration.HasValue)
                options.SetAbsoluteExpiration(absoluteExpiration.Value);

            if (slidingExpiration.HasValue)
                options.SetSlidingExpiration(slidingExpiration.Value);

            options.RegisterPostEvictionCallback((k, _, reason, _) =>
            {
                if (reason != EvictionReason.Replaced)
                    _keys.TryRemove(k.ToString()!, out _);
            });

            _cache.Set(key, value, options);
            _keys.TryAdd(key, 0);
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
            _keys.TryRemove(key, out _);
        }

        public void RemoveByPrefix(string prefix)
        {
            // Keys are copied to a list before anything is removed. Matching is ordinal and
            // case-insensitive, so prefix "order:" removes "Order:7" but not "user:order:7".
            var matchingKeys = _keys.Keys
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var key in matchingKeys)
            {
                _cache.Remove(key);
                _keys.TryRemove(key, out _);
            }
        }

        public object? GetRawValue(string key)
        {
            _cache.TryGetValue(key, out var value);
            return value;
        }

        public IReadOnlyCollection<string> GetAllKeys()
            => _keys.Keys.ToList().AsReadOnly();

        public void Clear()
        {
            // Only keys this service recorded are removed; entries written to the same
            // IMemoryCache by other code stay.
            var allKeys = _keys.Keys.ToList();
            foreach (var key in allKeys)
            {
                _cache.Remove(key);
                _keys.TryRemove(key, out _);
            }
        }
    }
}
