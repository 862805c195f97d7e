/*
 * Checks and normalizes agency contact data. NormalizePhone rewrites numbers toward +84 form, and
 * IsE164Vn checks the result. ParsePrefixes and MatchesAllowedPrefix compare a normalized number
 * against a configured prefix list, while the coordinate, URL and email checks are independent
 * predicates.
 */
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static partial class AgencyProfileValidation
{
    /// <summary>
    /// Requires +84, then a non-zero digit, then 7 to 9 more digits, giving 8 to 10 digits after
    /// the country code.
    /// </summary>
    [GeneratedRegex(@"^\+84[1-9]\d{7,9}$")]
    private static partial Regex E164Vn();

    [GeneratedRegex(@"[\s.\-()]")]
    private static partial Regex PhoneNoise();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// The publish preconditions reuse these bounds, so changing them affects both IsInVietnam and
    /// publishing.
    /// </summary>
    public const decimal MinLatitude = 8m;
    public const decimal MaxLatitude = 24m;
    public const decimal MinLongitude = 102m;
    public const decimal MaxLongitude = 110m;

    public static string? NormalizePhone(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // Removes spaces, dots, hyphens and parentheses. Other characters stay, so the output may
        // still fail IsE164Vn.
        var digits = PhoneNoise().Replace(input.Trim(), string.Empty);
        if (!digits.StartsWith("+84", StringComparison.Ordinal))
        {
            // For example, "090 123 4567" becomes "0901234567" and then "+84901234567".
            if (digits.StartsWith('0'))
            {
                digits = "+84" + digits[1..];
            }
            else if (digits.StartsWith("1900", StringComparison.Ordinal)
                     || digits.StartsWith("1800", StringComparison.Ordinal))
            {
                digits = "+84" + digits;
            }
            else if (digits.StartsWith("84", StringComparison.Ordinal))
            {
                digits = "+" + digits;
            }
        }

        // Drops a zero written after the country code, turning "+840901234567" into
        // "+84901234567". This also covers "840…" input that the branch above prefixed with "+".
        if (digits.StartsWith("+840", StringComparison.Ordinal))
        {
            digits = "+84" + digits[4..];
        }

        return digits;
    }

    public static bool IsE164Vn(string? phone) => phone is not null && E164Vn().IsMatch(phone);

    /// <summary>
    /// Splits on commas, semicolons and whitespace and drops blanks. A null input gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<string> ParsePrefixes(string? raw) => (raw ?? string.Empty)
        .Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();

    public static bool MatchesAllowedPrefix(string phoneE164, IReadOnlyList<string> prefixes)
    {
        // An empty list allows every number.
        if (prefixes.Count == 0)
        {
            return true;
        }

        var subscriber = phoneE164.StartsWith("+84", StringComparison.Ordinal) ? phoneE164[3..] : phoneE164;
        // A prefix may be written with the leading zero ("09") or without it ("9"), and both forms
        // are tried. For "+84901234567", both "090" and "90" match.
        var national = '0' + subscriber;
        return prefixes.Any(p => national.StartsWith(p, StringComparison.Ordinal)
            || subscriber.StartsWith(p, StringComparison.Ordinal));
    }

    public static bool IsInVietnam(decimal latitude, decimal longitude)
        => latitude is >= MinLatitude and <= MaxLatitude
           && longitude is >= MinLongitude and <= MaxLongitude;

    /// <summary>
    /// Only absolute http or https URLs pass, and a null string fails TryCreate.
    /// </summary>
    public static bool IsHttpUrl(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    public static bool IsEmail(string? email) => email is not null && EmailPattern().IsMatch(email);
}
