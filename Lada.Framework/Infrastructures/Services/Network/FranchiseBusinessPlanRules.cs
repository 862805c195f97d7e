/*
 * Projects a 24-month business plan for a franchise office. Ward counts per tier, multiplied by
 * each tier's daily volumes, give the potential orders per day. The package tier that fits the
 * ward count gives the number of offices. Each month then scales the potential by a ramp factor
 * and turns it into revenue, trucks and costs. Validate checks a setting and its volumes
 * separately, and Compute does not call it.
 */
using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Compute checks these in the order NoWards, NoSetting, BelowMinimum; only the first two stop it
/// before the monthly figures.
/// </summary>
public enum FranchiseBusinessPlanState
{
    Ok = 0,
    NoWards = 1,
    NoSetting = 2,
    BelowMinimum = 3
}

/// <summary>What a business plan is computed from: wards by tier, the daily volumes of each tier, the setting and the package tiers.</summary>
public sealed class FranchiseBusinessPlanInput
{
    /// <summary>
    /// Keyed by tier number; tiers with no wards or a negative count are ignored by Compute.
    /// </summary>
    public IReadOnlyDictionary<byte, int> WardsByTier { get; init; } = new Dictionary<byte, int>();
    public IReadOnlyList<FranchiseTierVolume> Volumes { get; init; } = [];
    public FranchiseBusinessPlanSetting? Setting { get; init; }
    public IReadOnlyList<FranchisePackageTier> PackageTiers { get; init; } = [];
}

/// <summary>One month of the plan.</summary>
public sealed record FranchiseBusinessPlanMonth(int Month, decimal OrdersPerDay, int Trucks, decimal Revenue, decimal Cost, decimal Profit);

/// <summary>The first month in detail.</summary>
public sealed class FranchiseBusinessPlanFirstMonth
{
    public decimal DeliveryOrders { get; init; }
    public decimal PickupOrders { get; init; }
    public decimal SalesOrders { get; init; }
    public decimal OrdersPerDay { get; init; }
    public decimal DeliveryRevenue { get; init; }
    public decimal PickupRevenue { get; init; }
    public decimal SalesRevenue { get; init; }
    public decimal Revenue { get; init; }
    public int Trucks { get; init; }
    public int Offices { get; init; }
    public decimal DispatcherCost { get; init; }
    public decimal DriverCost { get; init; }
    public decimal TruckRentalCost { get; init; }
    public decimal FuelCost { get; init; }
    public decimal PremisesCost { get; init; }
    public decimal Cost { get; init; }
    public decimal Profit { get; init; }
}

public sealed record FranchiseBusinessPlanYear(decimal Revenue, decimal Cost, decimal Profit);

public sealed class FranchiseBusinessPlanResult
{
    public FranchiseBusinessPlanState State { get; init; }
    public int TieredWards { get; init; }
    public int WardCount { get; init; }
    public string? PackageName { get; init; }
    public int Offices { get; init; }
    public int RampPercent { get; init; }
    public decimal PotentialDelivery { get; init; }
    public decimal PotentialPickup { get; init; }
    public decimal PotentialSales { get; init; }
    public decimal PotentialOrders { get; init; }
    public FranchiseBusinessPlanFirstMonth? FirstMonth { get; init; }
    public FranchiseBusinessPlanYear? Year1 { get; init; }
    public FranchiseBusinessPlanYear? Year2 { get; init; }
    public IReadOnlyList<FranchiseBusinessPlanMonth> Milestones { get; init; } = [];
    public IReadOnlyList<FranchiseBusinessPlanMonth> Months { get; init; } = [];
}

/// <summary>
/// Kế hoạch kinh doanh 24 tháng của một bưu cục nhượng quyền: sản lượng tiềm năng theo số phường
/// mỗi bậc, tháng đầu đạt RampMonth1Percent, các tháng sau năm 1 tăng dần tới GrowthYear1Percent
/// của tháng bình thường, năm 2 ở GrowthYear2Percent; doanh thu theo phí từng loại đơn, chi phí
/// theo số xe (đơn/xe/ngày) và số văn phòng của gói.
/// </summary>
public static class FranchiseBusinessPlanRules
{
    /// <summary>The most wards one access code (and so one plan) can hold.</summary>
    public const int MaxPreviewWards = 60;
    public const int PlanMonths = 24;
    /// <summary>
    /// Months copied into Milestones; they all fall within PlanMonths.
    /// </summary>
    public static readonly IReadOnlyList<int> MilestoneMonths = [1, 3, 6, 12, 18, 24];

    /// <summary>
    /// Collects every problem found rather than stopping at the first; an empty list means the
    /// setting and volumes pass.
    /// </summary>
    public static List<string> Validate(FranchiseBusinessPlanSetting setting, IReadOnlyList<FranchiseTierVolume> volumes)
    {
        var errors = new List<string>();
        if (setting.WorkingDays is < 1 or > 31) errors.Add("Số ngày hoạt động mỗi tháng phải từ 1 đến 31.");
        if (setting.OrdersPerTruck < 1) errors.Add("Số đơn mỗi xe mỗi ngày phải lớn hơn 0.");
        if (setting.DeliveryFee < 0 || setting.PickupFee < 0 || setting.SalesMargin < 0) errors.Add("Phí và biên không được âm.");
        if (setting.DispatcherCost < 0 || setting.DriverCost < 0 || setting.TruckRentalCost < 0 || setting.FuelCost < 0 || setting.PremisesCost < 0)
            errors.Add("Chi phí không được âm.");
        if (setting.GrowthYear1Percent is < 0 or > 1000 || setting.GrowthYear2Percent is < 0 or > 1000)
            errors.Add("Tỷ lệ sản lượng năm phải từ 0 đến 1000%.");
        if (setting.RampMonth1Percent is < 0 or > 100) errors.Add("Tỷ lệ tháng đầu phải từ 0 đến 100%.");
        foreach (var v in volumes)
        {
            if (v.Tier is < 1 or > 5) errors.Add($"Bậc {v.Tier} không tồn tại (chỉ có bậc 1–5).");
            if (v.DeliveryPerDay < 0 || v.PickupPerDay < 0 || v.SalesPerDay < 0) errors.Add($"Bậc {v.Tier}: sản lượng không được âm.");
        }
        // A tier declared twice is reported once here, whereas Compute would use only its first
        // row.
        if (volumes.GroupBy(v => v.Tier).Any(g => g.Count() > 1)) errors.Add("Mỗi bậc chỉ khai một dòng sản lượng.");
        return errors;
    }

    public static FranchiseBusinessPlanResult Compute(FranchiseBusinessPlanInput input)
    {
        var wards = input.WardsByTier.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        var wardCount = wards.Values.Sum();
        // Only the first row of a duplicated tier counts.
        var volumeByTier = input.Volumes.GroupBy(v => v.Tier).ToDictionary(g => g.Key, g => g.First());
        // TieredWards counts only wards whose tier has a volume row, while WardCount counts them
        // all.
        var tiered = wards.Where(kv => volumeByTier.ContainsKey(kv.Key)).Sum(kv => kv.Value);

        // Three tier-1 wards at 20 deliveries a day give 60; wards in tiers with no volume row add
        // nothing.
        var delivery = wards.Sum(kv => volumeByTier.TryGetValue(kv.Key, out var v) ? v.DeliveryPerDay * kv.Value : 0m);
        var pickup = wards.Sum(kv => volumeByTier.TryGetValue(kv.Key, out var v) ? v.PickupPerDay * kv.Value : 0m);
        var sales = wards.Sum(kv => volumeByTier.TryGetValue(kv.Key, out var v) ? v.SalesPerDay * kv.Value : 0m);
        var orders = delivery + pickup + sales;

        var match = FranchisePackageTierRules.TierFor(input.PackageTiers, wardCount);
        // At least one office is assumed even when no package tier matches.
        var offices = Math.Max(1, match.Tier?.OfficeCount ?? 1);
        var setting = input.Setting;

        var state = wardCount == 0 ? FranchiseBusinessPlanState.NoWards
            : setting == null ? FranchiseBusinessPlanState.NoSetting
            : match.Fit == FranchisePackageTierFit.BelowMin ? FranchiseBusinessPlanState.BelowMinimum
            : FranchiseBusinessPlanState.Ok;

        var result = new FranchiseBusinessPlanResult
        {
            State = state,
            TieredWards = tiered,
            WardCount = wardCount,
            PackageName = match.Fit == FranchisePackageTierFit.BelowMin ? null : match.Tier?.Name,
            Offices = offices,
            RampPercent = setting?.RampMonth1Percent ?? 0,
            PotentialDelivery = delivery,
            PotentialPickup = pickup,
            PotentialSales = sales,
            PotentialOrders = orders
        };
        // Without wards or a setting, only the potentials and the package facts are returned.
        if (state is FranchiseBusinessPlanState.NoWards or FranchiseBusinessPlanState.NoSetting || setting == null) return result;

        // With CostScaleByOffice, dispatcher and premises costs are multiplied by the office
        // count; driver and rental costs always go by trucks.
        var scale = setting.CostScaleByOffice ? offices : 1;
        FranchiseBusinessPlanFirstMonth? first = null;
        var months = new List<FranchiseBusinessPlanMonth>();
        for (var m = 1; m <= PlanMonths; m++)
        {
            var factor = Factor(setting, m);
            var d = delivery * factor;
            var p = pickup * factor;
            var s = sales * factor;
            var perDay = d + p + s;
            var days = setting.WorkingDays;
            // Each revenue is rounded to whole units: 60 deliveries a day at a fee of 15000 over
            // 26 days gives 23,400,000.
            var deliveryRevenue = Math.Round(d * setting.DeliveryFee * days, 0);
            var pickupRevenue = Math.Round(p * setting.PickupFee * days, 0);
            var salesRevenue = Math.Round(s * setting.SalesMargin * days, 0);
            var revenue = deliveryRevenue + pickupRevenue + salesRevenue;
            // 130 orders a day at 50 per truck needs 3 trucks; Math.Max keeps the divisor at least
            // 1, and a month with no orders needs no truck.
            var trucks = perDay <= 0 ? 0 : (int)Math.Ceiling(perDay / Math.Max(1, setting.OrdersPerTruck));
            // Fuel is a flat monthly amount once any truck runs, not a per-truck cost.
            decimal dispatcher = setting.DispatcherCost * scale, driver = setting.DriverCost * trucks,
                rental = setting.TruckRentalCost * trucks, fuel = trucks > 0 ? setting.FuelCost : 0m, premises = setting.PremisesCost * scale;
            var cost = dispatcher + driver + rental + fuel + premises;
            months.Add(new FranchiseBusinessPlanMonth(m, Math.Round(perDay, 1), trucks, revenue, cost, revenue - cost));
            if (m == 1)
                first = new FranchiseBusinessPlanFirstMonth
                {
                    DeliveryOrders = Math.Round(d, 1), PickupOrders = Math.Round(p, 1), SalesOrders = Math.Round(s, 1),
                    OrdersPerDay = Math.Round(perDay, 1), DeliveryRevenue = deliveryRevenue, PickupRevenue = pickupRevenue,
                    SalesRevenue = salesRevenue, Revenue = revenue, Trucks = trucks, Offices = offices,
                    DispatcherCost = dispatcher, DriverCost = driver, TruckRentalCost = rental, FuelCost = fuel,
                    PremisesCost = premises, Cost = cost, Profit = revenue - cost
                };
        }

        // Sums the stored monthly figures, which are already rounded, for the months from and to
        // inclusive.
        FranchiseBusinessPlanYear Year(int from, int to)
        {
            var span = months.Where(x => x.Month >= from && x.Month <= to).ToList();
            return new FranchiseBusinessPlanYear(span.Sum(x => x.Revenue), span.Sum(x => x.Cost), span.Sum(x => x.Profit));
        }

        // The properties are init-only, so the finished plan is a new object carrying over the
        // fields of the early result.
        return new FranchiseBusinessPlanResult
        {
            State = result.State, TieredWards = result.TieredWards, WardCount = result.WardCount, PackageName = result.PackageName,
            Offices = result.Offices, RampPercent = result.RampPercent, PotentialDelivery = delivery, PotentialPickup = pickup,
            PotentialSales = sales, PotentialOrders = orders, FirstMonth = first,
            Year1 = Year(1, 12), Year2 = Year(13, 24),
            Months = months,
            Milestones = months.Where(x => MilestoneMonths.Contains(x.Month)).ToList()
        };
    }

    /// <summary>
    /// Share of a normal month reached in month <paramref name="month"/>: RampMonth1Percent in the
    /// first, rising evenly to GrowthYear1Percent by month 12, GrowthYear2Percent in year 2.
    /// </summary>
    private static decimal Factor(FranchiseBusinessPlanSetting s, int month)
    {
        // With a ramp of 40% and year 1 at 100%, month 1 is 0.4, month 6 is 0.4 + 0.6 × 5 / 11 ≈
        // 0.673, and month 12 is 1.0; months 13–24 all use the year 2 rate.
        var ramp = s.RampMonth1Percent / 100m;
        var year1 = s.GrowthYear1Percent / 100m;
        if (month <= 1) return ramp;
        if (month <= 12) return ramp + (year1 - ramp) * (month - 1) / 11m;
        return s.GrowthYear2Percent / 100m;
    }
}
