/*
 * Holds cache configuration: provider name, distributed-cache key prefix, and an optional
 * connection string.
 */
namespace Soldevel.BackEnd.Infrastructures.Caching
{
    public class CacheSettings
    {
        public string Provider { get; set; } = "Memory";
        public string RedisInstanceName { get; set; } = "Lada:";
        public string? RedisConnectionString { get; set; }
    }
}
