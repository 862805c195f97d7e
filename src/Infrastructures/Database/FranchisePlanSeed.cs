using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Mappings.DbContexts;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// The seed the package tier and business plan screens ask for ("chạy migration seed bốn bậc",
/// "seed GĐ M"): four package tiers, the daily volumes of ward tiers 1–4 and the one plan setting,
/// each written only where the database has none. Amounts start at 0 and are set on those screens.
/// </summary>
public static class FranchisePlanSeed
{
    public static void Apply(LadaDbContext context)
    {
        var now = DateTimeOffset.Now;
        if (!context.Set<FranchisePackageTier>().Any())
        {
            (int Min, int Max)[] ranges = [(5, 10), (11, 20), (21, 30), (31, 60)];
            context.AddRange(ranges.Select((r, i) => new FranchisePackageTier
            {
                Name = $"Gói {i + 1}", Label = $"Bậc {i + 1}", MinWards = r.Min, MaxWards = r.Max, OfficeCount = 1,
                ContractTerm = "Theo hợp đồng", CreatedTime = now, UpdatedTime = now,
            }));
        }
        if (!context.Set<FranchiseTierVolume>().Any())
        {
            context.AddRange(Enumerable.Range(1, 4).Select(tier => new FranchiseTierVolume
            {
                Tier = (byte)tier, Label = tier == 1 ? "Tier 1 — hoạt động nhẹ" : $"Tier {tier}",
                CreatedTime = now, UpdatedTime = now,
            }));
        }
        if (!context.Set<FranchiseBusinessPlanSetting>().Any())
        {
            context.Add(new FranchiseBusinessPlanSetting
            {
                WorkingDays = 26, OrdersPerTruck = 120, RampMonth1Percent = 40, GrowthYear1Percent = 100m,
                GrowthYear2Percent = 100m, CreatedTime = now, UpdatedTime = now,
            });
        }
        context.SaveChanges();
    }
}
