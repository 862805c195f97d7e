namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>
/// Rules for the API key stored on an AI provider row: it is kept protected by
/// <see cref="ISecretProtector"/> and shown only masked.
/// </summary>
public static class AiProviderKeys
{
    /// <summary>Whether a key is stored at all.</summary>
    public static bool HasKey(string? storedKey) => !string.IsNullOrWhiteSpace(storedKey);

    /// <summary>Whether the stored key is in the protected form.</summary>
    public static bool IsProtected(string? storedKey) =>
        HasKey(storedKey) && storedKey!.StartsWith(SecretProtector.Prefix, StringComparison.Ordinal);

    /// <summary>A key stored before protection existed: present and still plain.</summary>
    public static bool NeedsProtection(string? storedKey) => HasKey(storedKey) && !IsProtected(storedKey);

    /// <summary>
    /// The plain key for a call to the provider; null when none is stored or it cannot be opened
    /// (other secret key, damaged value).
    /// </summary>
    public static string? Reveal(ISecretProtector protector, string? storedKey)
    {
        if (!HasKey(storedKey)) return null;
        var plain = protector.Unprotect(storedKey!);
        return string.IsNullOrEmpty(plain) ? null : plain;
    }

    /// <summary>
    /// The form to store for a new plain key; null when the server cannot protect it (no
    /// Security:SecretKey), since a key is never stored plain.
    /// </summary>
    public static string? ProtectForStorage(ISecretProtector protector, string plainKey)
    {
        if (string.IsNullOrWhiteSpace(plainKey)) return null;
        var stored = protector.Protect(plainKey.Trim());
        return protector.IsProtected(stored) ? stored : null;
    }

    /// <summary>What the screens show for a stored key: never the key itself.</summary>
    public static string Describe(string? storedKey)
    {
        if (!HasKey(storedKey)) return "(chưa có key)";
        return IsProtected(storedKey) ? "•••• (đã mã hoá)" : "•••• (chưa mã hoá)";
    }
}
