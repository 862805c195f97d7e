using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Chọn engine theo cấu hình Tts.Engine. Empty or "vieneu" selects the VieNeu engine, "off"
///     turns speech off (null); any other name is unknown and also gives null. The config service
///     is scoped, so it is read through a fresh scope on each call.
/// </summary>
public sealed class AppConfigTtsEngineProvider(IServiceScopeFactory scopes, VieNeuCloudEngine vieNeu) : ITtsEngineProvider
{
    public async Task<ITtsEngine?> GetAsync(CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var config = scope.ServiceProvider.GetService<IAppConfigService>();
        var name = config == null ? string.Empty : await config.GetConfigValueAsync(TtsConfigKeys.Engine);
        return (name ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "vieneu" or "vieneucloud" => vieNeu,
            _ => null,
        };
    }
}
