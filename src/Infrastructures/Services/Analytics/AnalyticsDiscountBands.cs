namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Discount band of one order: discount ÷ freight before discount, upper bounds inclusive:
/// 0 = no discount; 0-10 = up to 10 %; 10-20 = over 10 % up to 20 %; 20+ = over 20 %.
/// Null when the freight before discount is not positive.
/// </summary>
public static class AnalyticsDiscountBands
{
    public const string None = "0";
    public const string UpTo10 = "0-10";
    public const string UpTo20 = "10-20";
    public const string Over20 = "20+";

    public static IReadOnlyList<string> All { get; } = [None, UpTo10, UpTo20, Over20];

    public static string? Of(decimal discount, decimal grossBeforeDiscount)
    {
        if (grossBeforeDiscount <= 0) return null;
        if (discount <= 0) return None;
        var ratio = discount / grossBeforeDiscount;
        if (ratio <= 0.10m) return UpTo10;
        if (ratio <= 0.20m) return UpTo20;
        return Over20;
    }
}
