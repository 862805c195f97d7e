using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Where a ward count falls against the package tiers.</summary>
public enum FranchisePackageTierFit
{
    /// <summary>Fewer wards than the first tier asks.</summary>
    BelowMin = 0,
    /// <summary>Inside a tier's range (or past its minimum when tiers leave a gap).</summary>
    Match = 1,
    /// <summary>More wards than the last tier allows.</summary>
    AboveMax = 2,

    Under = BelowMin
}

/// <summary>The tier a ward count falls in; Tier is the first tier when below it, the last when above it.</summary>
public sealed record FranchisePackageTierMatch(FranchisePackageTierFit Fit, FranchisePackageTier? Tier, int WardCount)
{
    /// <summary>Message for a count below the first tier; null otherwise.</summary>
    public string? BelowMinimumText => Fit == FranchisePackageTierFit.BelowMin && Tier != null
        ? $"Chưa đủ gói — cần tối thiểu {Tier.MinWards} phường, xã (đang có {WardCount})."
        : null;
}

/// <summary>Quy tắc của bộ gói nhượng quyền theo số phường/xã.</summary>
public static class FranchisePackageTierRules
{
    public const int TierCount = 4;
    public const int MaxWards = 60;

    /// <summary>Tiers by MinWards, then MaxWards, then Id.</summary>
    public static List<FranchisePackageTier> Ordered(IEnumerable<FranchisePackageTier> tiers) =>
        tiers.OrderBy(t => t.MinWards).ThenBy(t => t.MaxWards).ThenBy(t => t.Id).ToList();

    public static FranchisePackageTierMatch TierFor(IEnumerable<FranchisePackageTier> tiers, int wardCount)
    {
        var ordered = Ordered(tiers);
        if (ordered.Count == 0 || wardCount < ordered[0].MinWards)
            return new FranchisePackageTierMatch(FranchisePackageTierFit.BelowMin, ordered.FirstOrDefault(), wardCount);

        var last = ordered[^1];
        if (wardCount > last.MaxWards)
            return new FranchisePackageTierMatch(FranchisePackageTierFit.AboveMax, last, wardCount);

        // The highest tier whose minimum is reached: a count in a gap between tiers keeps the lower tier.
        var tier = ordered.Last(t => t.MinWards <= wardCount);
        return new FranchisePackageTierMatch(FranchisePackageTierFit.Match, tier, wardCount);
    }

    /// <summary>"5–10 phường, xã"; the last tier reads "từ 31 phường, xã".</summary>
    public static string WardRangeText(FranchisePackageTier tier, bool isLast) =>
        isLast ? $"từ {tier.MinWards} phường, xã" : $"{tier.MinWards}–{tier.MaxWards} phường, xã";

    public static string FeeDiscountText(int percent) =>
        percent > 0 ? $"Giảm {percent}% cước" : "Không giảm cước";

    public static string DepositText(int percent) =>
        percent > 0 ? $"Đặt cọc {percent}% giá nhượng quyền" : "Không đặt cọc";

    /// <summary>Non-blank trimmed lines of a multi-line text.</summary>
    public static IReadOnlyList<string> Lines(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? []
            : text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>
    /// Checks a full set of tiers: names and labels given, ranges within 1..MaxWards, each range
    /// starting right after the previous one ends, percentages within 0..100. Null when valid.
    /// </summary>
    public static string? ValidateSet(IReadOnlyList<FranchisePackageTier> tiers)
    {
        if (tiers.Count == 0) return "Chưa có bậc gói nào.";
        var ordered = Ordered(tiers);
        for (var i = 0; i < ordered.Count; i++)
        {
            var t = ordered[i];
            var name = string.IsNullOrWhiteSpace(t.Name) ? $"Bậc {i + 1}" : t.Name;
            if (string.IsNullOrWhiteSpace(t.Name)) return $"Bậc {i + 1}: thiếu tên gói.";
            if (string.IsNullOrWhiteSpace(t.Label)) return $"{name}: thiếu nhãn.";
            if (t.MinWards < 1) return $"{name}: số phường tối thiểu phải từ 1.";
            if (t.MaxWards < t.MinWards) return $"{name}: số phường tối đa phải không nhỏ hơn tối thiểu.";
            if (t.MaxWards > MaxWards) return $"{name}: số phường tối đa không quá {MaxWards}.";
            if (t.FeeDiscountPercent is < 0 or > 100) return $"{name}: % giảm cước phải từ 0 đến 100.";
            if (t.DepositPercent is < 0 or > 100) return $"{name}: % đặt cọc phải từ 0 đến 100.";
            if (t.OfficeCount < 0) return $"{name}: số văn phòng không được âm.";
            if (string.IsNullOrWhiteSpace(t.ContractTerm)) return $"{name}: thiếu thời hạn hợp đồng.";
            if (i > 0 && t.MinWards != ordered[i - 1].MaxWards + 1)
                return $"{name}: phải bắt đầu ngay sau bậc trước ({ordered[i - 1].MaxWards + 1} phường).";
        }
        if (ordered.Select(t => t.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ordered.Count)
            return "Tên gói bị trùng.";
        return null;
    }
}
