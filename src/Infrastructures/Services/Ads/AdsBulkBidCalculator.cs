using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// The pure arithmetic behind the bulk bid action. Deliberately free of I/O and of the
/// database: the outcome reasons the UI shows ("không đổi", "kế thừa giá của nhóm") are
/// decided here, where one fixture can pin them down.
/// </summary>
public static class AdsBulkBidCalculator
{
    /// <summary>
    /// Returns a human sentence naming the field and the allowed range, or null. It goes
    /// back to the user verbatim.
    /// </summary>
    public static string? Validate(
        AdsBulkBidOperation operation,
        decimal value,
        decimal? minBid, decimal? maxBid)
    {
        // Zero and negative values are rejected for every operation, so a Set can never write 0
        // and the amount operations always move in the direction their name says.
        if (value <= 0)
            return "Giá trị phải lớn hơn 0.";

        switch (operation)
        {
            // Only the percentage operations have a cap on the value. A single step may multiply a
            // bid by at most 11 (a 1000% increase).
            case AdsBulkBidOperation.IncreasePercent when value > MaxIncreasePercent:
                return $"Mỗi lần chỉ tăng tối đa {MaxIncreasePercent:0}%. Muốn tăng nhiều hơn thì làm nhiều đợt "
                     + "và xem lại kết quả giữa các đợt.";
            case AdsBulkBidOperation.DecreasePercent when value >= 100:
                // < 100 keeps the bid positive: a percentage drop can never reach 0, whatever
                // the minimum is.
                return "Giảm từ 100% trở lên thì không còn giá thầu nào để đặt. "
                     + "Hãy giảm dưới 100%, hoặc tạm dừng nhóm/chiến dịch nếu muốn nó ngừng chạy.";
        }

        // A limit that is present must be positive. Null means there is no limit.
        if (minBid is <= 0)
            return "Giá thầu tối thiểu phải lớn hơn 0.";
        if (maxBid is <= 0)
            return "Giá thầu tối đa phải lớn hơn 0.";
        // An inverted range is refused here. Otherwise Compute would apply the floor and then the
        // ceiling, and the ceiling would quietly win.
        if (minBid is > 0 && maxBid is > 0 && minBid > maxBid)
            return $"Giá thầu tối thiểu ({minBid.Value:N0}) đang lớn hơn tối đa ({maxBid.Value:N0}).";

        return null;
    }

    /// <summary>
    /// AwayFromZero rounding then a clamp, applied to EVERY operation.
    ///
    /// `minBid`/`maxBid` are ad-currency values, or null for "no limit". The currency's own
    /// smallest bid is applied on top of them (see MinimumBidFor).
    ///
    /// A Set is the only path that needs no `oldBid`: it writes an absolute number. Every
    /// other operation is relative to the row's current bid, and a row with none has
    /// nothing to change.
    /// </summary>
    public static AdsBulkBidComputeResult Compute(
        decimal? oldBid,
        AdsBulkBidOperation operation, decimal value,
        decimal? minBid, decimal? maxBid,
        string? currencyCode)
    {
        // This returns before any rounding or clamping, so a row that inherits its bid never
        // reports Clamped.
        if (operation != AdsBulkBidOperation.Set && oldBid is null)
            return new AdsBulkBidComputeResult { SkipReason = AdsBulkBidSkipReason.InheritsBid };

        var decimals = DecimalsFor(currencyCode);
        // The 0 is only reached by Set, which ignores it.
        var old = oldBid ?? 0m;
        // Example: an old bid of 12.345 with a 10% increase gives 13.5795, which becomes 13.58 in
        // a two-decimal currency. An old bid of 5 JPY with a 50% decrease gives 2.5, which becomes
        // 3.
        var raw = operation switch
        {
            AdsBulkBidOperation.Set              => value,
            AdsBulkBidOperation.IncreasePercent  => old * (1 + value / 100),
            AdsBulkBidOperation.DecreasePercent  => old * (1 - value / 100),
            AdsBulkBidOperation.IncreaseAmount   => old + value,
            AdsBulkBidOperation.DecreaseAmount   => old - value,
            _                                    => old,
        };

        // AwayFromZero on EVERY branch. Banker's rounding (the default) sends midpoints to
        // the even neighbour, which is the least explainable outcome of a bid change.
        var rounded = Math.Round(raw, decimals, MidpointRounding.AwayFromZero);

        // The limits are rounded the same way as the bid, so the clamp compares like with like.
        var clamped = false;
        // The floor is applied before the ceiling. Validate keeps min ≤ max, so both can never
        // fire on the same row.
        if (minBid is { } min)
        {
            var floor = Math.Round(min, decimals, MidpointRounding.AwayFromZero);
            if (rounded < floor) { rounded = floor; clamped = true; }
        }
        if (maxBid is { } max)
        {
            var ceiling = Math.Round(max, decimals, MidpointRounding.AwayFromZero);
            if (rounded > ceiling) { rounded = ceiling; clamped = true; }
        }

        // Never below the smallest bid the currency can express.
        var absoluteFloor = MinimumBidFor(currencyCode);
        // This check runs after the user's limits, so even a max below the currency minimum is
        // raised to it. Example: a max of 0.004 USD ends at 0.01.
        if (rounded < absoluteFloor) { rounded = absoluteFloor; clamped = true; }

        // The rounded bid is compared with the stored old bid exactly as it is stored. A Set that
        // lands on the current bid is also reported as Unchanged.
        if (oldBid is not null && rounded == oldBid.Value)
            return new AdsBulkBidComputeResult { SkipReason = AdsBulkBidSkipReason.Unchanged, Clamped = clamped };

        return new AdsBulkBidComputeResult { NewBid = rounded, Clamped = clamped };
    }

    /// <summary>
    /// The sentence shown for a skipped row; empty when the reason has none.
    /// </summary>
    public static string DescribeSkip(AdsBulkBidSkipReason reason, bool isKeyword) => reason switch
    {
        AdsBulkBidSkipReason.InheritsBid =>
            isKeyword
                ? "đang kế thừa giá thầu của nhóm nên không có giá cũ để tăng/giảm. "
                + "Dùng phép \"Đặt giá thầu\" nếu muốn đặt giá riêng cho từ khoá này."
                : "nhóm chưa có giá thầu nên không có giá cũ để tăng/giảm. "
                + "Dùng phép \"Đặt giá thầu\" nếu muốn đặt giá cho nhóm này.",
        AdsBulkBidSkipReason.Unchanged => "giá thầu mới bằng đúng giá hiện tại.",
        _ => string.Empty,
    };

    /// <summary>
    /// Whether a new bid is more than SpikeFactor times the current one. A current bid at or
    /// under the currency's minimum is the floor rather than a real price, so it never flags.
    /// </summary>
    public static bool IsSpike(decimal? oldBid, decimal newBid, string? currencyCode)
    {
        if (oldBid is null) return false;
        // Example: 1 VND is the currency floor, so moving it to 50 never counts as a spike.
        if (oldBid <= MinimumBidFor(currencyCode)) return false;
        // The test is strict. An old bid of 2.00 flags at 20.01 but not at 20.00.
        return newBid > oldBid.Value * SpikeFactor;
    }

    /// <summary>Number of decimals a bid carries in the given currency.</summary>
    public static int DecimalsFor(string? currencyCode)
        => ZeroDecimalCurrencies.Contains((currencyCode ?? string.Empty).Trim()) ? 0 : 2;

    /// <summary>The smallest bid the currency can express: 1 without decimals, else one minor unit.</summary>
    public static decimal MinimumBidFor(string? currencyCode)
    {
        var decimals = DecimalsFor(currencyCode);
        if (decimals == 0)
            return 1m;
        // Two decimals give 0.01.
        return 1m / (decimal)Math.Pow(10, decimals);
    }

    /// <summary>
    /// The comparison ignores case, and DecimalsFor trims the code first, so " vnd" counts as
    /// zero-decimal. Any code not listed here, null included, gets two decimals.
    /// </summary>
    private static readonly HashSet<string> ZeroDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "VND", "JPY", "KRW", "CLP", "ISK", "PYG", "XAF", "XOF", "XPF", "KMF", "DJF", "GNF", "BIF", "RWF", "UGX", "VUV",
    };

    public static readonly decimal MaxIncreasePercent = 1000m;

    public static readonly decimal SpikeFactor = 10m;
}
