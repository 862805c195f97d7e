namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>
/// The provider types (AiProvider.ProviderType) the LLM client can talk to, and the check of a
/// provider's base address.
/// </summary>
public static class LlmProviderTypes
{
    public const string Anthropic = "Anthropic";
    public const string OpenAI = "OpenAI";
    public const string Gemini = "Gemini";
    public const string OpenAICompatible = "OpenAICompatible";

    /// <summary>Default base addresses when a provider row leaves BaseUrl empty.</summary>
    public const string AnthropicDefaultBaseUrl = "https://api.anthropic.com";
    public const string OpenAIDefaultBaseUrl = "https://api.openai.com/v1";
    public const string GeminiDefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai";

    public static bool IsAnthropic(string? providerType) =>
        string.Equals(providerType?.Trim(), Anthropic, StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerType?.Trim(), "Claude", StringComparison.OrdinalIgnoreCase);

    /// <summary>Providers that speak the OpenAI chat completions format.</summary>
    public static bool IsOpenAiFormat(string? providerType)
    {
        var t = providerType?.Trim();
        return string.Equals(t, OpenAI, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, Gemini, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, OpenAICompatible, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "Google", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsGemini(string? providerType) =>
        string.Equals(providerType?.Trim(), Gemini, StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerType?.Trim(), "Google", StringComparison.OrdinalIgnoreCase);

    public static bool IsSupported(string? providerType) => IsAnthropic(providerType) || IsOpenAiFormat(providerType);

    /// <summary>
    /// A base address a key may be sent to: empty (the provider's default), or an absolute https
    /// URL; plain http only to this machine.
    /// </summary>
    public static bool IsSafeBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return true;
        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    /// <summary>The base address to call: the row's, or the provider's default.</summary>
    public static string DefaultBaseUrl(string? providerType)
    {
        if (IsAnthropic(providerType)) return AnthropicDefaultBaseUrl;
        return IsGemini(providerType) ? GeminiDefaultBaseUrl : OpenAIDefaultBaseUrl;
    }
}
