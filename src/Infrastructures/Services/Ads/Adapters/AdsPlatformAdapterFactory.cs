/*
 * Maps each injected adapter to its platform once at construction, then serves lookups that throw
 * or return null for unregistered platforms, plus a capability list.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// Tra cứu adapter theo nền tảng; nền tảng không có adapter đăng ký sẽ không xuất hiện trong cấu trúc tra cứu.
    /// </summary>
    public class AdsPlatformAdapterFactory : IAdsPlatformAdapterFactory
    {
        private readonly Dictionary<AdsPlatform, IAdsPlatformAdapter> _adapters;

        public AdsPlatformAdapterFactory(IEnumerable<IAdsPlatformAdapter> adapters)
        {
            _adapters = new Dictionary<AdsPlatform, IAdsPlatformAdapter>();
            foreach (var adapter in adapters)
            {
                // The indexer lets a later adapter with the same platform replace an earlier one
                // without throwing, so enumeration order decides.
                _adapters[adapter.Platform] = adapter;
            }
        }

        public IAdsPlatformAdapter GetAdapter(AdsPlatform platform)
        {
            if (!_adapters.TryGetValue(platform, out var adapter))
                throw new NotSupportedException($"Nền tảng quảng cáo {platform} chưa được hỗ trợ.");

            return adapter;
        }

        public IAdsPlatformAdapter TryGetAdapter(AdsPlatform platform)
        {
            // Returns null rather than throwing, so callers must check the result.
            return _adapters.TryGetValue(platform, out var adapter) ? adapter : null;
        }

        public List<AdsPlatformCapabilities> GetAllCapabilities()
        {
            // Calls GetCapabilities on every adapter each time and sorts by the Platform each
            // capabilities object reports.
            return _adapters.Values.Select(a => a.GetCapabilities()).OrderBy(c => c.Platform).ToList();
        }
    }
}
