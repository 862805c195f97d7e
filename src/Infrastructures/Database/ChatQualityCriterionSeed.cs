using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// The chat quality criteria, one for each provider the quality recompute scores by
/// (<c>ProviderCode</c>), which no screen declares: added where missing, by code. Each maps its
/// provider's whole range onto 0–100 at equal weight: the percentages from 0 to 100 (the breach and
/// reclaim rates lower is better), the first response from 0 to the provider's cap of 1,440 minutes.
/// </summary>
public static class ChatQualityCriterionSeed
{
    public static void Apply(LadaDbContext context)
    {
        (string Code, string Name, decimal Good, decimal Bad)[] criteria =
        [
            ("chat.first-response", "Thời gian phản hồi đầu (phút)", 0m, 1440m),
            ("chat.sla-breach-rate", "Tỉ lệ vi phạm SLA (%)", 0m, 100m),
            ("chat.availability", "Mức sẵn sàng (%)", 100m, 0m),
            ("chat.conversion", "Tỉ lệ chuyển đổi (%)", 100m, 0m),
            ("chat.reclaim-rate", "Tỉ lệ bị thu hồi (%)", 0m, 100m),
        ];
        var now = DateTimeOffset.Now;
        var existing = context.Set<ChatQualityCriterion>().Select(c => c.Code).ToList();
        context.AddRange(criteria.Select((c, i) => (c, i)).Where(x => !existing.Contains(x.c.Code)).Select(x => new ChatQualityCriterion
        {
            Code = x.c.Code, Name = x.c.Name, ProviderCode = x.c.Code, GoodThreshold = x.c.Good, BadThreshold = x.c.Bad,
            Direction = x.c.Good < x.c.Bad ? ChatQualityDirection.TuNgua : default,
            Weight = 1m, WeightPercent = 20m, IsActive = true, SortOrder = x.i + 1, CreatedTime = now,
        }));
        context.SaveChanges();
    }
}
