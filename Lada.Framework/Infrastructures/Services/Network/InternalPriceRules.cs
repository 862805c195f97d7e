using System.Globalization;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Quy tắc bảng giá nội bộ: mã và tên loại bảng, mã phiên bản, điều kiện duyệt.</summary>
public static class InternalPriceRules
{
    public const string DefaultVersionCodePattern = "{KIND}-{yyyyMMdd}";
    private static readonly Regex VersionCodeRegex = new("^[A-Z0-9][A-Z0-9._-]{2,39}$", RegexOptions.Compiled);

    public static string KindCode(InternalPriceTableKind kind) => kind switch
    {
        InternalPriceTableKind.Distance => "CUOC",
        InternalPriceTableKind.Pickup => "PICKUP",
        InternalPriceTableKind.Delivery => "DELIVERY",
        InternalPriceTableKind.InternalCost => "VON",
        _ => kind.ToString().ToUpperInvariant()
    };

    public static string KindName(InternalPriceTableKind kind) => EnumHelper.GetDescription(kind);

    public static string DisplayStatusName(InternalPriceDisplayStatus status) => status switch
    {
        InternalPriceDisplayStatus.Draft => "Nháp",
        InternalPriceDisplayStatus.Upcoming => "Sắp áp dụng",
        InternalPriceDisplayStatus.Active => "Đang áp dụng",
        InternalPriceDisplayStatus.Superseded => "Đã được thay",
        InternalPriceDisplayStatus.Expired => "Hết hạn",
        InternalPriceDisplayStatus.Cancelled => "Đã huỷ",
        _ => status.ToString()
    };

    /// <summary>Upper-case letters, digits, dot, dash and underscore, 3 to 40 characters; null when valid.</summary>
    public static string? ValidateVersionCode(string? code) =>
        code != null && VersionCodeRegex.IsMatch(code)
            ? null
            : "Mã phiên bản 3–40 ký tự: chữ in hoa, số, dấu chấm, gạch ngang, gạch dưới.";

    /// <summary>
    /// Fills the pattern for the kind and day: {KIND}, {YYYY} (year), {Q} (quarter), {NN} (the first
    /// two-digit sequence number free), or a date format ({yyyyMMdd}, {yyMM} ...); without {NN} it
    /// adds -2, -3 ... until the code is not among <paramref name="existingCodes"/> (case-insensitive).
    /// </summary>
    public static string SuggestVersionCode(string? pattern, InternalPriceTableKind kind, DateTime day, IEnumerable<string> existingCodes)
    {
        var p = string.IsNullOrWhiteSpace(pattern) ? DefaultVersionCodePattern : pattern.Trim();
        var taken = new HashSet<string>(existingCodes.Where(c => c != null), StringComparer.OrdinalIgnoreCase);
        string Fill(int n) => Regex.Replace(p, @"\{([^}]+)\}", m => m.Groups[1].Value switch
        {
            "KIND" => KindCode(kind),
            "YYYY" => day.Year.ToString("0000", CultureInfo.InvariantCulture),
            "Q" => ((day.Month + 2) / 3).ToString(CultureInfo.InvariantCulture),
            "NN" => n.ToString("00", CultureInfo.InvariantCulture),
            var format => day.ToString(format, CultureInfo.InvariantCulture)
        }).ToUpperInvariant();
        if (p.Contains("{NN}"))
            for (var n = 1; ; n++)
                if (!taken.Contains(Fill(n))) return Fill(n);
        var baseCode = Fill(1);
        if (!taken.Contains(baseCode)) return baseCode;
        for (var n = 2; ; n++)
        {
            var code = $"{baseCode}-{n}";
            if (!taken.Contains(code)) return code;
        }
    }

    /// <summary>The author of a version (creator or last editor) may not approve it, unless a founder.</summary>
    public static string? CheckSelfApproval(int userId, bool isFounder, int createdBy, int updatedBy) =>
        !isFounder && (userId == createdBy || userId == updatedBy)
            ? "Người soạn hoặc sửa bản giá không tự duyệt bản của mình."
            : null;

    /// <summary>
    /// An error when the dates cannot be approved (end before start, or already ended), and a
    /// warning when the start lies in the past (the version then applies back from that day).
    /// </summary>
    public static (string? Error, string? Warning) CheckApprovalDates(DateTime effectiveFrom, DateTime? effectiveTo, DateTime today)
    {
        if (effectiveTo != null && effectiveTo.Value.Date < effectiveFrom.Date)
            return ("Ngày kết thúc trước ngày bắt đầu.", null);
        if (effectiveTo != null && effectiveTo.Value.Date < today.Date)
            return ("Bản giá đã hết hạn — không duyệt được.", null);
        return (null, effectiveFrom.Date < today.Date
            ? $"Ngày bắt đầu {effectiveFrom:dd/MM/yyyy} đã qua — bản giá áp dụng ngược từ ngày đó."
            : null);
    }
}
