namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     A self-hosted VieNeu server, called through the named client <c>VieNeuSelfHost</c> with the
///     address, key, voice and model version of the Tts.SelfHost.* app configs.
/// </summary>
public sealed class VieNeuSelfHostEngine(IHttpClientFactory httpClientFactory, string baseUrl, string apiKey, string voice, string modelVersion) : ITtsEngine
{
    public const string HttpClientName = "VieNeuSelfHost";

    public bool IsConfigured => !string.IsNullOrWhiteSpace(baseUrl);

    public string CacheKey => $"vieneu-selfhost-{voice}-{modelVersion}";

    public string FileExtension => "wav";

    public Task<TtsSynthesis> SynthesizeAsync(string text, CancellationToken cancellationToken)
        => VieNeuCloudEngine.SynthesizeAsync(httpClientFactory.CreateClient(HttpClientName), baseUrl, apiKey, voice, modelVersion, text, cancellationToken);
}
