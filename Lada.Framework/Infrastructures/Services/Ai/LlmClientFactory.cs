using Microsoft.Extensions.Options;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>Settings of the LLM client (section "Llm").</summary>
public class LlmClientSettings
{
    /// <summary>Time allowed for a call when the request gives none.</summary>
    public int DefaultTimeoutSeconds { get; set; } = 120;

    /// <summary>The Anthropic API version header.</summary>
    public string AnthropicVersion { get; set; } = "2023-06-01";

    /// <summary>Base addresses used when a provider row leaves BaseUrl empty.</summary>
    public string AnthropicBaseUrl { get; set; } = LlmProviderTypes.AnthropicDefaultBaseUrl;
    public string OpenAIBaseUrl { get; set; } = LlmProviderTypes.OpenAIDefaultBaseUrl;
    public string GeminiBaseUrl { get; set; } = LlmProviderTypes.GeminiDefaultBaseUrl;

    public string BaseUrlFor(string? providerType)
    {
        if (LlmProviderTypes.IsAnthropic(providerType)) return AnthropicBaseUrl;
        return LlmProviderTypes.IsGemini(providerType) ? GeminiBaseUrl : OpenAIBaseUrl;
    }
}

public class LlmClientFactory : ILlmClientFactory
{
    public const string HttpClientName = "llm";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LlmClientSettings _settings;

    public LlmClientFactory(IHttpClientFactory httpClientFactory, IOptions<LlmClientSettings>? settings = null)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings?.Value ?? new LlmClientSettings();
    }

    public ILlmClient Create(LlmEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (string.IsNullOrWhiteSpace(endpoint.BaseUrl))
            endpoint = endpoint.WithBaseUrl(_settings.BaseUrlFor(endpoint.ProviderType));
        if (LlmProviderTypes.IsAnthropic(endpoint.ProviderType))
            return new AnthropicLlmClient(_httpClientFactory.CreateClient(HttpClientName), endpoint, _settings);
        if (LlmProviderTypes.IsOpenAiFormat(endpoint.ProviderType))
            return new OpenAiLlmClient(_httpClientFactory.CreateClient(HttpClientName), endpoint, _settings);
        throw new LlmException(LlmErrorKind.BadRequest, $"loại nhà cung cấp {endpoint.ProviderType} chưa được hỗ trợ");
    }
}
