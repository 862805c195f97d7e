using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using System.Text;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Hợp đồng naming — public name = tiền tố thương hiệu + displayName,
/// displayName gốc giữ nguyên trong DB.
/// Pure C#, không IO.
/// </summary>
public static partial class AgencyProfileNaming
{
    /// <summary>
    /// Public name is this prefix plus the display name; the DB keeps only the display name, so the
    /// prefix can change without migrating rows.
    /// </summary>
    public const string BrandPrefix = "FENLELIX Express – ";
    public const int DisplayNameMaxLength = 120;
    public const int SlugMaxLength = 120;

    /// <summary>Tiền tố pháp-nhân/loại-hình cần bỏ khi SUGGEST từ AgencyName.</summary>
    private static readonly string[] StripPrefixes =
        { "FENLELIX Express", "FENLELIX", "Chi nhánh", "Bưu cục", "Trung tâm" };

    /// <summary>
    /// A stripped prefix must be followed by one of these, so "Fenlelixland" keeps its leading word
    /// while "FENLELIX - Hải Phòng" loses it.
    /// </summary>
    private static readonly char[] PrefixSeparators = { ' ', '-', '–', ':' };

    /// <summary>Cụm pháp-nhân/loại-hình bị cấm trong displayName (sau bỏ dấu, lowercase).</summary>
    private static readonly string[] BannedUnsigned = { "fenlelix", "buu cuc", "chi nhanh" };

    /// <summary>Slug không được dùng: trùng route của trang danh sách bưu cục.</summary>
    public static readonly IReadOnlySet<string> ReservedSlugs =
        new HashSet<string>(StringComparer.Ordinal) { "tinh", "gan-toi", "tim", "su-kien" };

    /// <summary>displayName đã validate ValidateDisplayName (không prefix cấm, không khoảng trắng thừa).</summary>
    public static string FullName(string? displayName)
        => AgencyPublicName.FullName(displayName);

    public static bool IsValidSlug(string? slug) => slug is not null && SlugRegex().IsMatch(slug);

    public static bool IsReservedSlug(string? slug) => slug is not null && ReservedSlugs.Contains(slug);

    /// <summary>
    /// Gợi ý displayName: bỏ tiền tố pháp-nhân lặp (lặp tới khi hết),
    /// trim, MaxLength 120; rỗng thì fallback AgencyCode.
    /// </summary>
    public static string SuggestDisplayName(string? agencyName, string? agencyCode)
    {
        // FormC first so precomposed Vietnamese letters compare the same whether the input arrived
        // composed or decomposed.
        var name = (agencyName ?? string.Empty).Normalize(NormalizationForm.FormC).Trim();
        bool stripped;
        do
        {
            stripped = false;
            // Longest prefix first, otherwise "FENLELIX" would match before "FENLELIX Express" and
            // leave "Express" behind.
            var prefix = StripPrefixes
                .OrderByDescending(p => p.Length)
                .FirstOrDefault(p => name.Length > p.Length
                    && name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                    && PrefixSeparators.Contains(name[p.Length]));
            if (prefix is not null)
            {
                name = name[prefix.Length..].TrimStart();
                stripped = true;
            }
            // Strips a dangling separator left after a prefix, e.g. "– Hải Phòng"; a lone "-" is
            // kept so the loop cannot empty it here.
            if (name.Length > 1 && (name[0] == '-' || name[0] == '–' || name[0] == ':'))
            {
                name = name[1..].TrimStart();
                stripped = true;
            }
        } while (stripped);

        // Nothing left after stripping, e.g. an agency named just "Chi nhánh", falls back to the
        // trimmed code, which may itself be empty.
        if (name.Length == 0)
            name = (agencyCode ?? string.Empty).Trim();
        // Plain truncation at 120 chars, with no trim after, so a cut can leave a trailing space.
        return name.Length <= DisplayNameMaxLength ? name : name[..DisplayNameMaxLength];
    }

    /// <summary>
    /// Trả thông báo lỗi, hoặc null khi hợp lệ; null/rỗng là lỗi (bắt buộc).
    /// Không được chứa "FENLELIX"/"bưu cục"/"chi nhánh" ở BẤT KỲ vị trí nào (so sánh sau bỏ dấu,
    /// lowercase, gộp khoảng trắng để vô hiệu hoá lách "BƯU  CỤC").
    /// </summary>
    public static string? ValidateDisplayName(string? displayName)
    {
        var trimmed = displayName?.Trim() ?? string.Empty;
        // Length is counted after trimming, so "  A " is rejected as one character.
        if (trimmed.Length < 2)
            return "Tên hiển thị bắt buộc, tối thiểu 2 ký tự.";
        if (trimmed.Length > DisplayNameMaxLength)
            return $"Tên hiển thị tối đa {DisplayNameMaxLength} ký tự.";

        // Whitespace runs collapse to one space after unsigning, so "BƯU  CỤC" becomes "buu cuc"
        // and still matches the banned list.
        var unsigned = SpacesRegex().Replace(StringHelper.ConvertToUnsign(trimmed).ToLowerInvariant(), " ");
        // Substring match anywhere, so any name containing "fenlelix" fails even inside a longer
        // word.
        var banned = BannedUnsigned.FirstOrDefault(b => unsigned.Contains(b, StringComparison.Ordinal));
        return banned is not null
            ? "Tên hiển thị không được chứa \"FENLELIX\", \"bưu cục\" hay \"chi nhánh\" — hệ thống tự ghép thành \"FENLELIX Express – {tên}\". Chỉ nhập phần địa danh, ví dụ \"Hải Phòng\"."
            : null;
    }

    /// <summary>
    /// Slug gợi ý: bỏ dấu lowercase, đổi không-[a-z0-9] thành '-', trim '-';
    /// ngắn hơn 3 ký tự ⇒ "buu-cuc-{id}".
    /// </summary>
    public static string BuildSlug(string? displayName, int agencyId)
    {
        // Every run of non [a-z0-9] becomes a single '-', e.g. "Hải Phòng 2" → "hai-phong-2".
        var slug = NonSlugCharsRegex()
            .Replace(StringHelper.ConvertToUnsign((displayName ?? string.Empty).Normalize(NormalizationForm.FormC)).ToLowerInvariant(), "-");
        // Truncating before the trim means a cut landing on '-' is still cleaned by the next line.
        if (slug.Length > SlugMaxLength)
            slug = slug[..SlugMaxLength];
        slug = slug.Trim('-');
        // Fewer than 3 chars would fail SlugRegex, so e.g. id 42 gets "buu-cuc-42".
        return slug.Length >= 3 ? slug : $"buu-cuc-{agencyId}";
    }

    /// <summary>Đụng slug UNIQUE → "{baseSlug}-{n}"; cắt baseSlug để không vượt MaxLength.</summary>
    public static string WithSuffix(string baseSlug, int n)
    {
        var suffix = "-" + n;
        // Keeps the result within 120: with n = 12 the suffix is "-12", so the head is cut to 117
        // chars.
        var head = baseSlug.Length > SlugMaxLength - suffix.Length
            ? baseSlug[..(SlugMaxLength - suffix.Length)]
            : baseSlug;
        // TrimEnd avoids a doubled "--" when the cut or base ends in a dash.
        return head.TrimEnd('-') + suffix;
    }

    /// <summary>
    /// Length bounds match the 3-char minimum in BuildSlug and SlugMaxLength.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9-]{3,120}$")]
    private static partial Regex SlugRegex();

    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex NonSlugCharsRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();
}
