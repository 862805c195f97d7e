using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Chọn engine theo cấu hình Tts.Engine. Empty or "vieneu" selects the VieNeu cloud engine,
///     "selfhost" the self-hosted VieNeu server of the Tts.SelfHost.* configs, "off" turns speech
///     off (null); any other name is unknown and also gives null. The config service is scoped, so
///     it is read through a fresh scope on each call.
/// </summary>
public sealed class AppConfigTtsEngineProvider(IServiceScopeFactory scopes, VieNeuCloudEngine vieNeu, IHttpClientFactory httpClientFactory) : ITtsEngineProvider
{
    public async Task<ITtsEngine?> GetAsync(CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var config = scope.ServiceProvider.GetService<IAppConfigService>();
        if (config == null)
            return vieNeu;
        var name = await config.GetConfigValueAsync(TtsConfigKeys.Engine);
        switch ((name ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "" or "vieneu" or "vieneucloud":
                return vieNeu;
            case "selfhost" or "vieneuselfhost" or "vieneu-selfhost":
                return new VieNeuSelfHostEngine(httpClientFactory,
                    await config.GetConfigValueAsync(TtsConfigKeys.SelfHostBaseUrl) ?? string.Empty,
                    await config.GetConfigValueAsync(TtsConfigKeys.SelfHostApiKey) ?? string.Empty,
                    await config.GetConfigValueAsync(TtsConfigKeys.SelfHostVoice) ?? string.Empty,
                    await config.GetConfigValueAsync(TtsConfigKeys.SelfHostModelVersion) ?? string.Empty);
            default:
                return null;
        }
    }
}
