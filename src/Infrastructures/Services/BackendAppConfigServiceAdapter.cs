/*
 * Presents the framework's config service under this back end's IAppConfigService. Every member
 * passes its arguments to the wrapped framework service and returns that service's result
 * unchanged, so caching, defaults, writes and invalidation all behave as the framework
 * implementation does.
 */
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services
{
    /// <summary>
    /// Adapter để BackEnd services tương thích với Framework service
    /// </summary>
    public class BackendAppConfigServiceAdapter : IAppConfigService
    {
        /// <summary>
        /// The name is written out in full to mean the framework interface, not the
        /// IAppConfigService of this namespace that the class implements.
        /// </summary>
        private readonly Lada.Framework.Infrastructures.Services.IAppConfigService _frameworkService;

        public BackendAppConfigServiceAdapter(Lada.Framework.Infrastructures.Services.IAppConfigService frameworkService)
        {
            _frameworkService = frameworkService;
        }

        public async Task<string?> GetConfigValueAsync(string key)
        {
            return await _frameworkService.GetConfigValueAsync(key);
        }

        public async Task LoadConfigsToCacheAsync()
        {
            await _frameworkService.LoadConfigsToCacheAsync();
        }

        public Task<string> GetConfigValueAsync(string key, string defaultValue)
            => _frameworkService.GetConfigValueAsync(key, defaultValue);

        public Task<bool> SetConfigValueAsync(string key, string value)
            => _frameworkService.SetConfigValueAsync(key, value);

        public void InvalidateConfig(string key) => _frameworkService.InvalidateConfig(key);

        public void InvalidateAll() => _frameworkService.InvalidateAll();
    }
}
