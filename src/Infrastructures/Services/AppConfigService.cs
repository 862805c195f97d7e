using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Caching;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services
{
    /// <summary>
    /// Service quản lý cấu hình application với cache
    /// </summary>
    public class AppConfigService : IAppConfigService
    {
        private readonly IRepository<AppConfig> _appConfigRepository;
        private readonly ICacheService _cacheService;

        public AppConfigService(
            IRepository<AppConfig> appConfigRepository,
            ICacheService cacheService)
        {
            _appConfigRepository = appConfigRepository;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Lấy giá trị config theo key (có cache)
        /// </summary>
        public async Task<string?> GetConfigValueAsync(string key)
        {
            // Cache entries share the "AppConfig:" prefix with LoadConfigsToCacheAsync, so a key
            // loaded at startup is served here without a query.
            var cacheKey = $"AppConfig:{key}";

            return await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    // A missing key yields null, and that null goes back to the cache as the
                    // factory result.
                    var config = await _appConfigRepository.Query()
                        .FirstOrDefaultAsync(c => c.Key == key);
                    return config?.Value;
                },
                CacheKeys.TTL.AppConfig);
        }

        /// <summary>
        /// Load tất cả configs vào cache (dùng khi app startup)
        /// </summary>
        public async Task LoadConfigsToCacheAsync()
        {
            // Reads every row in one query; duplicate keys overwrite each other, and the last row
            // read wins.
            var configs = await _appConfigRepository.Query().ToListAsync();
            
            foreach (var config in configs)
            {
                var cacheKey = $"AppConfig:{config.Key}";
                // Uses the same key format and TTL as GetConfigValueAsync, so both paths stay
                // interchangeable.
                _cacheService.Set(cacheKey, config.Value, CacheKeys.TTL.AppConfig);
            }
        }

        /// <summary>
        /// The stored value, or defaultValue when the key is missing or blank.
        /// </summary>
        public async Task<string> GetConfigValueAsync(string key, string defaultValue)
        {
            var value = await GetConfigValueAsync(key);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Creates or updates the row of the key and writes the new value to the cache; false when
        /// the write fails.
        /// </summary>
        public async Task<bool> SetConfigValueAsync(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                var config = await _appConfigRepository.Query().FirstOrDefaultAsync(c => c.Key == key);
                if (config == null)
                {
                    config = new AppConfig { Key = key, Value = value, Description = string.Empty };
                    await _appConfigRepository.InsertAsync(config.UpdateCommonInt());
                }
                else
                {
                    config.Value = value;
                    await _appConfigRepository.UpdateAsync(config.UpdateCommonInt());
                }
                _cacheService.Set($"AppConfig:{key}", value, CacheKeys.TTL.AppConfig);
                return true;
            }
            catch
            {
                _cacheService.Remove($"AppConfig:{key}");
                return false;
            }
        }

        public void InvalidateConfig(string key) => _cacheService.Remove($"AppConfig:{key}");

        /// <summary>
        /// Drops every cached setting; the next reads go to the database.
        /// </summary>
        public void InvalidateAll() => _cacheService.RemoveByPrefix("AppConfig:");
    }
}
