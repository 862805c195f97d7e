using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Ai;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Rules of the portal's AI assistant: which provider answers, the saved limits, and the daily
/// question count.
/// </summary>
public static class FranchisePortalAiRules
{
    public const int DefaultMaxQuestionsPerDay = 20;
    public const int MinQuestionsPerDay = 1;
    public const int MaxQuestionsPerDayCap = 500;
    public const int DefaultMaxContextChars = 60_000;
    public const int MinContextChars = 8_000;
    public const int MaxContextCharsCap = 300_000;
    public const int MaxQuestionLength = 1000;
    public const string DefaultAnthropicModel = "claude-opus-5";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    /// <summary>Active, holding a key, and of a type the assistant can call.</summary>
    public static bool IsUsableProvider(AiProvider? provider) =>
        provider is not null && provider.IsActive && AiProviderKeys.HasKey(provider.ApiKey)
        && LlmProviderTypes.IsSupported(provider.ProviderType);

    /// <summary>
    /// Fingerprint of what a call depends on (type, address, key), saved with the choice so an
    /// edit of the provider after the save is noticed. The parts are hashed, never the key itself.
    /// </summary>
    public static string ProviderPin(AiProvider provider) =>
        string.Join('.', PinParts(provider));

    public static bool PinMatches(AiProvider provider, string? pin) =>
        !string.IsNullOrWhiteSpace(pin) && string.Equals(ProviderPin(provider), pin.Trim(), StringComparison.Ordinal);

    /// <summary>Names of the parts that differ from the saved pin; all of them when the pin is unreadable.</summary>
    public static IEnumerable<string> PinChanges(AiProvider provider, string? pin)
    {
        string[] labels = ["loại", "địa chỉ gọi", "API key"];
        var now = PinParts(provider);
        var saved = (pin ?? string.Empty).Trim().Split('.');
        if (saved.Length != now.Length)
            return labels;
        return labels.Where((_, i) => !string.Equals(saved[i], now[i], StringComparison.Ordinal)).ToList();
    }

    /// <summary>The saved provider when it still exists, is usable and was not edited since the save.</summary>
    public static AiProvider? ChooseProvider(IEnumerable<AiProvider> providers, int? providerId, string? pin)
    {
        if (providerId is not > 0)
            return null;
        var provider = providers.FirstOrDefault(p => p.Id == providerId.Value);
        return IsUsableProvider(provider) && PinMatches(provider!, pin) ? provider : null;
    }

    /// <summary>The saved model, else the provider's default for Anthropic; OpenAI-style providers need one.</summary>
    public static string? ResolveModel(string? model, string? providerType)
    {
        if (!string.IsNullOrWhiteSpace(model))
            return model.Trim();
        return LlmProviderTypes.IsAnthropic(providerType) ? DefaultAnthropicModel : null;
    }

    /// <summary>Trimmed question, or null when empty or longer than the limit.</summary>
    public static string? NormalizeQuestion(string? question)
    {
        var q = question?.Trim();
        return string.IsNullOrEmpty(q) || q.Length > MaxQuestionLength ? null : q;
    }

    public static int? ParseProviderId(string? text) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    public static int ParseMaxQuestionsPerDay(string? text) =>
        ParseInRange(text, MinQuestionsPerDay, MaxQuestionsPerDayCap, DefaultMaxQuestionsPerDay);

    public static int ParseMaxContextChars(string? text) =>
        ParseInRange(text, MinContextChars, MaxContextCharsCap, DefaultMaxContextChars);

    public static bool ParseSwitch(string? text, bool defaultValue)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return defaultValue;
        if (bool.TryParse(t, out var b)) return b;
        return t switch { "1" => true, "0" => false, _ => defaultValue };
    }

    /// <summary>Start of the day of the given moment in the server's local time.</summary>
    public static DateTimeOffset DayStart(DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        return new DateTimeOffset(local.Date, local.Offset);
    }

    /// <summary>The customer's questions on a code since the given moment.</summary>
    public static IQueryable<FranchisePortalChatMessage> QuestionsSince(IQueryable<FranchisePortalChatMessage> messages,
        int accessCodeId, DateTimeOffset since) =>
        messages.Where(m => m.AccessCodeId == accessCodeId && !m.IsDeleted
                            && m.Role == FranchisePortalChatRole.User && m.At >= since);

    private static int ParseInRange(string? text, int min, int max, int fallback) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max
            ? v
            : fallback;

    private static string[] PinParts(AiProvider p) =>
    [
        Short(p.ProviderType?.Trim().ToLowerInvariant()),
        Short(p.BaseUrl?.Trim().TrimEnd('/')),
        Short(p.ApiKey)
    ];

    private static string Short(string? value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)))[..8].ToLowerInvariant();
}
