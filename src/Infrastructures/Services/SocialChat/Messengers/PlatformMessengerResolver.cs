/*
 * Indexes the injected platform messengers by their Platform value so each platform maps to one
 * adapter; Resolve returns null when no messenger was registered for that platform.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    public class PlatformMessengerResolver : IPlatformMessengerResolver
    {
        private readonly Dictionary<SocialPlatform, IPlatformMessenger> _map;

        public PlatformMessengerResolver(IEnumerable<IPlatformMessenger> messengers)
        {
            _map = new Dictionary<SocialPlatform, IPlatformMessenger>();
            foreach (var messenger in messengers)
            {
                // Indexer assignment rather than Add, so a second messenger for the same platform
                // replaces the first instead of throwing.
                _map[messenger.Platform] = messenger;
            }
        }

        public IPlatformMessenger? Resolve(SocialPlatform platform) => _map.TryGetValue(platform, out var messenger) ? messenger : null;
    }
}
