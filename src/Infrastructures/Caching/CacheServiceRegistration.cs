/*
 * Chooses and registers the application's cache service once at startup, from the CacheSettings
 * section.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Soldevel.BackEnd.Infrastructures.Caching
{
    /// <summary>
    /// Registers the one ICacheService: Redis when CacheSettings:Provider is "Redis" and a
    /// CacheSettings:RedisConnectionString is set, otherwise the in-process memory cache.
    /// </summary>
    public static class CacheServiceRegistration
    {
        public static IServiceCollection AddCacheService(this IServiceCollection services, IConfiguration configuration)
        {
            var section = configuration.GetSection("CacheSettings");
            // Also binds the section for IOptions consumers. The choice below uses a snapshot read
            // now, so later configuration reloads do not switch the provider.
            services.Configure<CacheSettings>(section);
            // A missing section binds to null, which is replaced by a fresh CacheSettings.
            var settings = section.Get<CacheSettings>() ?? new CacheSettings();

            // Provider matches case-insensitively, and "Redis" with a blank connection string
            // falls back to memory without notice.
            var useRedis = string.Equals(settings.Provider, "Redis", StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrWhiteSpace(settings.RedisConnectionString);
            if (useRedis)
            {
                // The factory runs on first resolve, so the Redis service is constructed then
                // rather than at registration.
                services.AddSingleton<ICacheService>(_ => new RedisCacheService(settings.RedisConnectionString!, settings.RedisInstanceName));
            }
            else
            {
                services.AddMemoryCache();
                services.AddSingleton<ICacheService>(sp => new MemoryCacheService(sp.GetRequiredService<IMemoryCache>()));
            }
            return services;
        }
    }
}
