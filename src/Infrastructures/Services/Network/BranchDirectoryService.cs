using System.Text;
using System.Text.RegularExpressions;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Paths of the public branch directory pages: Vietnamese titles become unsigned, lowercase,
/// dash-joined slugs.
/// </summary>
public static partial class BranchDirectoryService
{
    /// <summary>"Chi phí đầu tư" → "chi-phi-dau-tu"; blank input gives an empty slug.</summary>
    public static string Slugify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        var unsigned = StringHelper.ConvertToUnsign(text.Normalize(NormalizationForm.FormC)).ToLowerInvariant();
        return NonSlugChars().Replace(unsigned, "-").Trim('-');
    }

    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex NonSlugChars();
}
