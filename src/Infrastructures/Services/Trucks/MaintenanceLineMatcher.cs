using System.Globalization;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Matches maintenance slip lines to the component catalogue. Names are compared in a normalized
/// form: lower case, without Vietnamese marks (đ becomes d), letters and digits only, single
/// spaces between words.
/// </summary>
public static partial class MaintenanceLineMatcher
{
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var decomposed = text.Trim().ToLowerInvariant()
            .Replace('đ', 'd')
            .Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(decomposed.Length);
        bool pendingSpace = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(ch))
            {
                if (pendingSpace && sb.Length > 0)
                    sb.Append(' ');
                pendingSpace = false;
                sb.Append(ch);
            }
            else
            {
                pendingSpace = true;
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
