using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// AppConfig values cached in the process memory for <see cref="CacheDuration"/>. Every entry
/// hangs on one shared change token, so <see cref="InvalidateAll"/> drops them all at once.
/// </summary>
public class AppConfigService : IAppConfigService
{
    public static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);
    private const string KeyPrefix = "Framework:AppConfig:";

    private static CancellationTokenSource _allEntries = new();
    private static readonly object _allEntriesLock = new();

    private readonly IRepository<AppConfig> _repository;
    private readonly IMemoryCache _cache;
    private readonly ILogger<AppConfigService>? _logger;

    public AppConfigService(IRepository<AppConfig> repository, IMemoryCache cache, ILogger<AppConfigService>? logger = null)
    {
        _repository = repository;
        _cache = cache;
        _logger = logger;
    }

    public async Task<string?> GetConfigValueAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        if (_cache.TryGetValue(KeyPrefix + key, out string? cached))
            return cached;

        var value = await _repository.Query()
            .Where(c => c.Key == key)
            .Select(c => c.Value)
            .FirstOrDefaultAsync();
        // A missing key is cached as null too, so repeated reads of an absent key stay off the database.
        Cache(key, value);
        return value;
    }

    public async Task<string> GetConfigValueAsync(string key, string defaultValue)
    {
        var value = await GetConfigValueAsync(key);
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }

    public async Task<bool> SetConfigValueAsync(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        try
        {
            var entity = await _repository.Query().FirstOrDefaultAsync(c => c.Key == key);
            if (entity == null)
            {
                await _repository.InsertAsync(new AppConfig
                {
                    Key = key,
                    Value = value,
                    Description = string.Empty,
                    CreatedTime = DateTimeOffset.Now,
                    UpdatedTime = DateTimeOffset.Now,
                });
            }
            else
            {
                entity.Value = value;
                entity.UpdatedTime = DateTimeOffset.Now;
                await _repository.UpdateAsync(entity);
            }

            Cache(key, value);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "AppConfig: không lưu được khoá {Key}", key);
            InvalidateConfig(key);
            return false;
        }
    }

    public async Task LoadConfigsToCacheAsync()
    {
        var configs = await _repository.Query()
            .Select(c => new { c.Key, c.Value })
            .ToListAsync();

        InvalidateAll();
        foreach (var config in configs)
            Cache(config.Key, config.Value);
    }

    public void InvalidateConfig(string key)
    {
        if (!string.IsNullOrWhiteSpace(key))
            _cache.Remove(KeyPrefix + key);
    }

    public void InvalidateAll()
    {
        CancellationTokenSource old;
        lock (_allEntriesLock)
        {
            old = _allEntries;
            _allEntries = new CancellationTokenSource();
        }
        // Not disposed: a reader may still hold its token between the lock and the cache write.
        old.Cancel();
    }

    private void Cache(string key, string? value)
    {
        CancellationToken token;
        lock (_allEntriesLock)
            token = _allEntries.Token;

        var options = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(CacheDuration)
            .AddExpirationToken(new CancellationChangeToken(token));
        _cache.Set(KeyPrefix + key, value, options);
    }
}
