using System.Text.RegularExpressions;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Quy tắc mục cổng thông tin nhượng quyền: đường dẫn, tên Topic, mục dữ liệu, công tắc cổng.</summary>
public static class FranchisePortalSectionRules
{
    public const string BasePath = "/thong-tin-nhuong-quyen/";
    public const string TopicSystemNamePrefix = "FranchisePortal.";

    private static readonly Regex SlugRegex = new("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled);

    /// <summary>Slugs the portal's own pages use, so no section may take them.</summary>
    public static readonly IReadOnlySet<string> ReservedSlugs = new HashSet<string>(StringComparer.Ordinal)
    {
        "dang-nhap", "dang-xuat", "xem-truoc", "bang-gia", "tro-ly", "tai-lieu", "lien-he", "api"
    };

    /// <summary>Lower-case letters and digits in dash-separated words, at most 128 characters.</summary>
    public static bool IsValidSlug(string? slug) =>
        !string.IsNullOrEmpty(slug) && slug.Length <= 128 && SlugRegex.IsMatch(slug);

    /// <summary>System name of the CMS topic holding a section's content.</summary>
    public static string TopicSystemName(string code) => TopicSystemNamePrefix + code;

    /// <summary>Data sections are the system sections: they show system data (price table ...) and have no topic to publish.</summary>
    public static bool IsDataSection(FranchisePortalSectionKind kind) => kind == FranchisePortalSectionKind.SystemData;

    /// <summary>Path of the time-limited preview of a section.</summary>
    public static string PreviewPath(string token) => BasePath + "xem-truoc?token=" + Uri.EscapeDataString(token);

    /// <summary>A config switch counts as on only for "true", "1", "on" or "yes" (any case, trimmed).</summary>
    public static bool IsSwitchOn(string? value) =>
        value?.Trim().ToLowerInvariant() is "true" or "1" or "on" or "yes";
}
