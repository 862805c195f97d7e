using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>Vietnamese text without diacritics, URL slugs and word-boundary cuts.</summary>
public static class StringHelper
{
    private static readonly Regex NonSlugChars = new("[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>Removes Vietnamese diacritics ("Đường Láng" gives "Duong Lang"), keeping case and every other character.</summary>
    public static string ConvertToUnsign(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(c switch { 'đ' => 'd', 'Đ' => 'D', _ => c });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Same as <see cref="ConvertToUnsign"/>.</summary>
    public static string Unsigned(this string text) => ConvertToUnsign(text);

    /// <summary>
    /// A URL slug: without diacritics, lower case, every run of other characters one '-', no '-'
    /// at either end ("Giao hàng nhanh!" gives "giao-hang-nhanh").
    /// </summary>
    public static string NormalizeUrl(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var slug = NonSlugChars.Replace(ConvertToUnsign(text).ToLowerInvariant(), "-");
        return slug.Trim('-');
    }

    /// <summary>
    /// Cuts the text to at most <paramref name="length"/> characters, at the last space when there
    /// is one, so no word is split; shorter text comes back as it is.
    /// </summary>
    public static string CutWordByLength(this string text, int length)
    {
        if (string.IsNullOrEmpty(text) || length <= 0 || text.Length <= length)
            return text ?? string.Empty;

        var cut = text.Substring(0, length);
        if (!char.IsWhiteSpace(text[length]))
        {
            var lastSpace = cut.LastIndexOf(' ');
            if (lastSpace > 0)
                cut = cut.Substring(0, lastSpace);
        }
        return cut.TrimEnd();
    }

    /// <summary>
    /// Drops one leading and one trailing comma of a comma-wrapped list (",Admin,Sale," gives
    /// "Admin,Sale"), the way role lists are stored.
    /// </summary>
    public static string RemoveFirstLastComma(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;
        if (text.StartsWith(','))
            text = text.Substring(1);
        if (text.EndsWith(','))
            text = text.Substring(0, text.Length - 1);
        return text;
    }
}
