/*
 * Caches values in Redis as camelCase JSON strings, stored under the instance-name prefix followed
 * by the caller's key. Single-key reads and writes go to one database of a multiplexer opened in
 * the constructor. Prefix removal, key listing and clearing scan every endpoint for matching keys.
 * GetOrCreateAsync checks the cache, takes a shared semaphore, checks again, and only then runs
 * the factory and stores its result with a TTL.
 */
using Microsoft.Extensions.Caching.Memory;
using StackExchange.Redis;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Caching
{
    public class RedisCacheService : ICacheService, IDisposable
    {
        private readonly ConnectionMultiplexer _connection;
        private readonly IDatabase _db;
        private readonly string _instanceName;
        /// <summary>
        /// One permit is shared by all keys, so concurrent GetOrCreateAsync misses in this instance
        /// run their factories one at a time, even for unrelated keys.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        public RedisCacheService(string connectionString, string instanceName)
        {
            // Connects synchronously in the constructor; the multiplexer is kept for the service's
            // lifetime and released in Dispose.
            _connection = ConnectionMultiplexer.Connect(connectionString);
            _db = _connection.GetDatabase();
            // A null instance name falls back to "Fenlelix:"; an empty string gives keys with no
            // prefix at all.
            _instanceName = instanceName ?? "Fenlelix:";
        }

        private string BuildKey(string key) => $"{_instanceName}{key}";

        public T? Get<T>(string key)
        {
            var fullKey = BuildKey(key);
            var value = _db.StringGet(fullKey);
            // A missing key yields default(T), so callers cannot tell an absent entry from a
            // stored null or zero.
            if (value.IsNullOrEmpty) return default;
            return JsonSerializer.Deserialize<T>((string)value!, _jsonOptions);
        }

        public async Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null, CacheItemPriority priority = CacheItemPriority.Normal)
        {
            var redisKey = BuildKey(key);
            var value = await _db.StringGetAsync(redisKey);
            if (!value.IsNullOrEmpty)
            {
                var cached = JsonSerializer.Deserialize<T>((string)value!, _jsonOptions);
                // A payload that deserializes to null, such as the JSON literal null written for a
                // null factory result, counts as a miss and falls through.
                if (cached is not null) return cached;
            }

            await _lock.WaitAsync();
            try
            {
                // Double check after acquiring lock
                value = await _db.StringGetAsync(redisKey);
                // Another caller may have filled the key while this one waited on the lock.
                if (!value.IsNullOrEmpty)
                {
                    var cached = JsonSerializer.Deserialize<T>((string)value!, _jsonOptions);
                    if (cached is not null) return cached;
                }

                var result = await factory();
                var serialized = JsonSerializer.Serialize(result, _jsonOptions);
                // An absolute expiry of 10 min wins if given; with absolute null and sliding 5
                // min, the key gets a fixed 5-minute expiry set once here; with both null, it
                // lasts 12 hours.
                var ttl = absoluteExpiration ?? slidingExpiration ?? TimeSpan.FromHours(12);
                await _db.StringSetAsync(redisKey, serialized, ttl);
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void Set<T>(string key, T value, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null, CacheItemPriority priority = CacheItemPriority.Normal)
        {
            var fullKey = BuildKey(key);
            var serialized = JsonSerializer.Serialize(value, _jsonOptions);
            var ttl = absoluteExpiration ?? slidingExpiration ?? TimeSpan.FromHours(12);
            _db.StringSet(fullKey, serialized, ttl);
        }

        public void Remove(string key)
        {
            var fullKey = BuildKey(key);
            _db.KeyDelete(fullKey);
        }

        public void RemoveByPrefix(string prefix)
        {
            // The prefix goes into a glob pattern, so wildcard characters in it also match; each
            // endpoint is scanned and its matches are deleted one by one.
            var pattern = $"{_instanceName}{prefix}*";
            var endpoints = _connection.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _connection.GetServer(endpoint);
                var keys = server.Keys(pattern: pattern);
                foreach (var key in keys)
                {
                    _db.KeyDelete(key);
                }
            }
        }

        public object? GetRawValue(string key)
        {
            var fullKey = BuildKey(key);
            var value = _db.StringGet(fullKey);
            // Returns the stored JSON text unparsed, or null when the key is absent.
            return value.IsNullOrEmpty ? null : (string?)value;
        }

        public IReadOnlyCollection<string> GetAllKeys()
        {
            var pattern = $"{_instanceName}*";
            var keys = new List<string>();
            var endpoints = _connection.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _connection.GetServer(endpoint);
                foreach (var key in server.Keys(pattern: pattern))
                {
                    // For example, with prefix "Fenlelix:", the key "Fenlelix:users:1" is returned
                    // as "users:1".
                    var keyStr = key.ToString();
                    // Remove instance name prefix to return user-facing keys
                    if (keyStr.StartsWith(_instanceName))
                        keys.Add(keyStr.Substring(_instanceName.Length));
                    else
                        keys.Add(keyStr);
                }
            }
            return keys.AsReadOnly();
        }

        public void Clear()
        {
            // With an empty instance name, the pattern is "*", which deletes every key found on
            // each scanned server.
            var pattern = $"{_instanceName}*";
            var endpoints = _connection.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _connection.GetServer(endpoint);
                foreach (var key in server.Keys(pattern: pattern))
                {
                    _db.KeyDelete(key);
                }
            }
        }

        public void Dispose()
        {
            _lock.Dispose();
            _connection.Dispose();
        }
    }
}
