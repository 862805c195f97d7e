using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Text helpers for Vietnamese: accent removal, URL slugs, and cutting at a word boundary.
/// </summary>
public static class StringHelper
{
    private static readonly Regex NonSlugChars = new Regex("[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Removes Vietnamese accents ("Bưu Cục Đà Nẵng" → "Buu Cuc Da Nang"); case is kept.
    /// </summary>
    public static string ConvertToUnsign(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            builder.Append(c switch
            {
                'đ' => 'd',
                'Đ' => 'D',
                _ => c
            });
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Same as <see cref="ConvertToUnsign"/>.</summary>
    public static string Unsigned(string text)
    {
        return ConvertToUnsign(text);
    }

    /// <summary>
    /// A URL slug: accents removed, lower case, every run of characters outside a-z and 0-9 made
    /// one '-', no '-' at either end ("Hải Phòng 2" → "hai-phong-2").
    /// </summary>
    public static string NormalizeUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        var unsigned = ConvertToUnsign(text.Trim()).ToLowerInvariant();
        return NonSlugChars.Replace(unsigned, "-").Trim('-');
    }

    /// <summary>
    /// The text cut to at most maxLength characters, at the last space within the limit when
    /// there is one, so no word is split. Shorter text, or a limit of zero or less (none set),
    /// gives the text as it is.
    /// </summary>
    public static string CutWordByLength(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0 || text.Length <= maxLength)
        {
            return text ?? string.Empty;
        }
        var cut = text.Substring(0, maxLength);
        if (!char.IsWhiteSpace(text[maxLength]))
        {
            var lastSpace = cut.LastIndexOf(' ');
            if (lastSpace > 0)
            {
                cut = cut.Substring(0, lastSpace);
            }
        }
        return cut.TrimEnd();
    }
}
