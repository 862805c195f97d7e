/*
 * Looks up the adapter for an ad platform: GetAdapter's result is non-nullable, while
 * TryGetAdapter may return null.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

public interface IAdsPlatformAdapterFactory
{
    IAdsPlatformAdapter GetAdapter(AdsPlatform platform);
    IAdsPlatformAdapter? TryGetAdapter(AdsPlatform platform);
    List<AdsPlatformCapabilities> GetAllCapabilities();
}
