using Lada.Framework.Data.Domains.AI;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>Where and with which key one LLM call goes. ToString never shows the key.</summary>
public sealed class LlmEndpoint
{
    public int ProviderId { get; init; }
    public string ProviderName { get; init; } = string.Empty;
    public string ProviderType { get; init; } = string.Empty;
    public string BaseUrl { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>
    /// The endpoint of a provider row; null when there is no row, its type is not supported, its
    /// address is not safe or its key cannot be read.
    /// </summary>
    public static LlmEndpoint? FromProvider(AiProvider? provider, ISecretProtector protector)
    {
        if (provider == null || !LlmProviderTypes.IsSupported(provider.ProviderType)) return null;
        if (!LlmProviderTypes.IsSafeBaseUrl(provider.BaseUrl)) return null;
        var key = AiProviderKeys.Reveal(protector, provider.ApiKey);
        if (string.IsNullOrEmpty(key)) return null;
        return new LlmEndpoint
        {
            ProviderId = provider.Id,
            ProviderName = provider.Name ?? string.Empty,
            ProviderType = provider.ProviderType,
            // Empty means the provider's default, which the client factory takes from the settings.
            BaseUrl = provider.BaseUrl?.Trim() ?? string.Empty,
            ApiKey = key,
        };
    }

    public LlmEndpoint WithBaseUrl(string baseUrl) => new()
    {
        ProviderId = ProviderId, ProviderName = ProviderName, ProviderType = ProviderType, BaseUrl = baseUrl, ApiKey = ApiKey,
    };

    public override string ToString() => $"{ProviderName} (#{ProviderId}, {ProviderType}, {BaseUrl})";
}
