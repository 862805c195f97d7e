using System.Security.Cryptography;
using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Mã truy cập cổng: 8 ký tự không dễ nhầm (không có 0/O, 1/I/L), hiển thị NQ-XXXX-XXXX; hạn,
/// gia hạn và danh sách tỉnh.
/// </summary>
public static class FranchisePortalAccessRules
{
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const int CodeLength = 8;
    public const int PrefixLength = 4;
    public const string DisplayPrefix = "NQ";

    /// <summary>A code this close to expiry shows as expiring and may be extended.</summary>
    public static readonly TimeSpan ExpiringWindow = TimeSpan.FromDays(2);

    /// <summary>How far an extension reaches from now.</summary>
    public static readonly TimeSpan ExtendBy = TimeSpan.FromDays(7);

    public static string GenerateCode()
    {
        Span<char> chars = stackalloc char[CodeLength];
        for (var i = 0; i < CodeLength; i++) chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    /// <summary>Upper case, the NQ marker and separators removed: "nq-abcd-efgh" → "ABCDEFGH".</summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var s = new string(input.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (s.Length == CodeLength + DisplayPrefix.Length && s.StartsWith(DisplayPrefix)) s = s[DisplayPrefix.Length..];
        return s;
    }

    public static bool IsWellFormed(string? input)
    {
        var s = Normalize(input);
        return s.Length == CodeLength && s.All(c => Alphabet.Contains(c));
    }

    /// <summary>"NQ-ABCD-EFGH".</summary>
    public static string Format(string code)
    {
        var s = Normalize(code);
        return $"{DisplayPrefix}-{s[..PrefixLength]}-{s[PrefixLength..]}";
    }

    /// <summary>The first four characters, kept in clear for searching and display.</summary>
    public static string Prefix(string code) => Normalize(code)[..PrefixLength];

    public static bool IsExpiringSoon(FranchisePortalAccessCode accessCode, DateTimeOffset now) =>
        accessCode.ExpiresAt > now && accessCode.ExpiresAt - now <= ExpiringWindow;

    /// <summary>Only an active code that is expired or about to expire is extended.</summary>
    public static bool CanExtend(FranchisePortalAccessCode accessCode, DateTimeOffset now) =>
        accessCode.Status == FranchisePortalAccessCodeStatus.Active
        && (accessCode.ExpiresAt <= now || IsExpiringSoon(accessCode, now));

    public static DateTimeOffset ExtendedExpiry(FranchisePortalAccessCode accessCode, DateTimeOffset now) =>
        (accessCode.ExpiresAt > now ? accessCode.ExpiresAt : now) + ExtendBy;

    /// <summary>Province codes of the comma-separated column, trimmed, blanks and repeats dropped.</summary>
    public static IEnumerable<string> ProvinceCodeList(string? provinceCodes) =>
        string.IsNullOrWhiteSpace(provinceCodes)
            ? []
            : provinceCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct();
}
