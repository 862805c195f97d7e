/*
 * Implements the cache service over IDistributedCache, storing every value as UTF-8 JSON under a
 * key prefixed with CacheSettings.RedisInstanceName. Writes serialize the value and set optional
 * absolute and sliding expiration, and reads deserialize the stored bytes into the requested type.
 * Removing by prefix, listing keys and clearing throw NotSupportedException, so callers that
 * switch providers through the shared interface must not rely on them here.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Caching
{
    public class RedisCacheService : ICacheService
    {
        private readonly IDistributedCache _cache;
        private readonly string _instancePrefix;

        public RedisCacheService(IDistributedCache cache, IOptions<CacheSettings> options)
        {
            _cache = cache;
            _instancePrefix = options.Value.RedisInstanceName;
        }

        /// <summary>
        /// Every access goes through this prefix; with prefix "app:", the key "user:1" is stored as
        /// "app:user:1".
        /// </summary>
        private string BuildKey(string key) => _instancePrefix + key;

        public T? Get<T>(string key)
        {
            var bytes = _cache.Get(BuildKey(key));
            if (bytes is null) return default;
            // An absent key returns default(T). Values come back as new deserialized objects, not
            // the instance that was stored.
            return JsonSerializer.Deserialize<T>(bytes);
        }

        public async Task<T> GetOrCreateAsync<T>(
            string key,
            Func<Task<T>> factory,
            TimeSpan? absoluteExpiration = null,
            TimeSpan? slidingExpiration = null,
            Microsoft.Extensions.Caching.Memory.CacheItemPriority priority = Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal)
        {
            var cacheKey = BuildKey(key);
            var bytes = await _cache.GetAsync(cacheKey);
            // Any stored bytes count as a hit, even a serialized null, so the factory does not run
            // again.
            if (bytes is not null)
                return JsonSerializer.Deserialize<T>(bytes)!;

            // On a miss the caller receives the factory's own object; later hits get a
            // deserialized copy.
            var value = await factory();
            var serialized = JsonSerializer.SerializeToUtf8Bytes(value);

            var options = new DistributedCacheEntryOptions();
            if (absoluteExpiration.HasValue)
                options.SetAbsoluteExpiration(absoluteExpiration.Value);

            // Idle-based eviction (Redis TTL)
            if (slidingExpiration.HasValue)
                options.SetSlidingExpiration(slidingExpiration.Value);

            await _cache.SetAsync(cacheKey, serialized, options);
            return value;
        }

        public void Set<T>(
            string key,
            T value,
            TimeSpan? absoluteExpiration = null,
            TimeSpan? slidingExpiration = null,
            Microsoft.Extensions.Caching.Memory.CacheItemPriority priority = Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal)
        {
            var serialized = JsonSerializer.SerializeToUtf8Bytes(value);
            var options = new DistributedCacheEntryOptions();
            if (absoluteExpiration.HasValue)
                options.SetAbsoluteExpiration(absoluteExpiration.Value);

            // Idle-based eviction (Redis TTL)
            if (slidingExpiration.HasValue)
                options.SetSlidingExpiration(slidingExpiration.Value);

            // Blocks on the synchronous IDistributedCache.Set, unlike GetOrCreateAsync, which
            // awaits SetAsync.
            _cache.Set(BuildKey(key), serialized, options);
        }

        public void Remove(string key)
        {
            _cache.Remove(BuildKey(key));
        }

        // Redis không hỗ trợ wildcard prefix qua IDistributedCache interface
        // Để thực hiện RemoveByPrefix cần dùng StackExchange.Redis SCAN trực tiếp
        public void RemoveByPrefix(string prefix)
            => throw new NotSupportedException(
                "Redis does not support prefix-based key removal via IDistributedCache. " +
                "Use versioned cache keys instead.");
                
        /// <summary>
        /// Returns the raw UTF-8 JSON bytes (or null), not a deserialized object like the memory
        /// service returns.
        /// </summary>
        public object? GetRawValue(string key) => _cache.Get(BuildKey(key));

        // Không hỗ trợ enumerate Redis keys trong design
        public IReadOnlyCollection<string> GetAllKeys()
            => throw new NotSupportedException("Redis does not support listing all keys via IDistributedCache.");

        /// <summary>
        /// Clearing is not supported with this provider and always throws.
        /// </summary>
        public void Clear()
            => throw new NotSupportedException("Use InvalidateAsync on your cache middleware strategy instead.");
    }
}
