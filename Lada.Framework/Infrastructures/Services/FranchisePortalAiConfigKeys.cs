namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// App config keys the franchise portal assistant owns and saves through its own screen; the
/// general config screen must not create, change or delete them.
/// </summary>
public static class FranchisePortalAiConfigKeys
{
    public const string Prefix = "FranchisePortal.Ai.";
    public const string ProviderPin = Prefix + "ProviderPin";
    public const string ProviderId = Prefix + "ProviderId";
    public const string Model = Prefix + "Model";
    public const string MaxQuestionsPerDay = Prefix + "MaxQuestionsPerDay";
    public const string MaxContextChars = Prefix + "MaxContextChars";
    public const string Knowledge = Prefix + "Knowledge";
    public const string NotifySaleOnQuestion = "FranchisePortal.NotifySaleOnQuestion";

    public static readonly IReadOnlyList<string> All =
        [ProviderPin, ProviderId, Model, MaxQuestionsPerDay, MaxContextChars, Knowledge, NotifySaleOnQuestion];

    /// <summary>True for any key under FranchisePortal.Ai. and the sale-notify switch (case-insensitive, trimmed).</summary>
    public static bool IsAssistantOwned(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        var k = key.Trim();
        return k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
               || string.Equals(k, NotifySaleOnQuestion, StringComparison.OrdinalIgnoreCase);
    }
}
