using System.Globalization;
using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Which internal price version applies to an agency on a day: among approved versions of the kind
/// covering the day, an agency's own version wins over the network-wide one, then the latest start,
/// then the newest id.
/// </summary>
public static class InternalPriceResolver
{
    public static InternalPriceVersionInfo? Resolve(IEnumerable<InternalPriceVersionInfo> infos, InternalPriceTableKind kind,
        int? agencyId, DateTime day) =>
        infos.Where(i => i.Kind == kind && i.Status == InternalPriceVersionStatus.Approved && i.CoversDay(day) && i.Covers(agencyId))
            .OrderByDescending(i => !i.IsNetworkWide)
            .ThenByDescending(i => i.EffectiveFrom)
            .ThenByDescending(i => i.Id)
            .FirstOrDefault();

    /// <summary>The first day after <paramref name="day"/> on which a different version applies, and that version.</summary>
    public static InternalPriceNext? NextApplicable(IEnumerable<InternalPriceVersionInfo> infos, InternalPriceTableKind kind,
        int? agencyId, DateTime day)
    {
        var list = infos.Where(i => i.Kind == kind && i.Status == InternalPriceVersionStatus.Approved && i.Covers(agencyId)).ToList();
        var current = Resolve(list, kind, agencyId, day);
        foreach (var start in list.Where(i => i.EffectiveFrom.Date > day.Date).Select(i => i.EffectiveFrom.Date)
                     .Concat(list.Where(i => i.EffectiveTo?.Date >= day.Date).Select(i => i.EffectiveTo!.Value.Date.AddDays(1)))
                     .Distinct().OrderBy(d => d))
        {
            var next = Resolve(list, kind, agencyId, start);
            if (next != null && next.Id != current?.Id) return new InternalPriceNext(next, start);
        }
        return null;
    }

    /// <summary>
    /// Last day <paramref name="info"/> applies: its own end, or the day before a later version
    /// taking over for the same agencies, whichever comes first; null while open ended.
    /// </summary>
    public static DateTime? EffectiveEnd(InternalPriceVersionInfo info, IEnumerable<InternalPriceVersionInfo> all, int? agencyId)
    {
        var takeover = all.Where(o => o.Id != info.Id && o.Kind == info.Kind && o.Status == InternalPriceVersionStatus.Approved
                                      && o.EffectiveFrom.Date > info.EffectiveFrom.Date
                                      && SameAudience(info, o, agencyId))
            .Select(o => (DateTime?)o.EffectiveFrom.Date.AddDays(-1))
            .Min();
        if (info.EffectiveTo == null) return takeover;
        if (takeover == null) return info.EffectiveTo.Value.Date;
        return takeover < info.EffectiveTo.Value.Date ? takeover : info.EffectiveTo.Value.Date;
    }

    /// <summary>Approved versions of the kind at the same level (network or same agency) whose dates cross the target's.</summary>
    public static List<InternalPriceOverlap> FindOverlaps(InternalPriceVersionInfo target, IEnumerable<InternalPriceVersionInfo> all)
    {
        var result = new List<InternalPriceOverlap>();
        foreach (var o in all.Where(o => o.Id != target.Id && o.Kind == target.Kind && o.Status == InternalPriceVersionStatus.Approved))
        {
            if (o.IsNetworkWide != target.IsNetworkWide) continue;
            var shared = target.IsNetworkWide ? [] : target.AgencyIds.Intersect(o.AgencyIds).ToList();
            if (!target.IsNetworkWide && shared.Count == 0) continue;
            if (!DatesCross(target, o)) continue;
            var who = target.IsNetworkWide ? "toàn mạng" : "bưu cục #" + string.Join(", #", shared);
            result.Add(new InternalPriceOverlap(o,
                $"Trùng thời gian với bản {o.VersionCode} ({Day(o.EffectiveFrom)} – {(o.EffectiveTo is { } t ? Day(t) : "không hạn")}) cho {who}."));
        }
        return result;
    }

    /// <summary>A warning when a network-wide version ends and no other network-wide version starts the next day.</summary>
    public static string? GapWarning(InternalPriceVersionInfo target, IEnumerable<InternalPriceVersionInfo> all)
    {
        if (!target.IsNetworkWide || target.EffectiveTo == null) return null;
        var nextDay = target.EffectiveTo.Value.Date.AddDays(1);
        var covered = all.Any(o => o.Id != target.Id && o.Kind == target.Kind && o.IsNetworkWide
                                   && o.Status == InternalPriceVersionStatus.Approved && o.CoversDay(nextDay));
        return covered ? null : $"Từ {Day(nextDay)} chưa có bảng giá toàn mạng nào áp dụng.";
    }

    public static InternalPriceDisplayStatus DisplayStatus(InternalPriceVersionInfo info, IEnumerable<InternalPriceVersionInfo> all, DateTime today)
    {
        if (info.Status == InternalPriceVersionStatus.Cancelled) return InternalPriceDisplayStatus.Cancelled;
        if (info.Status != InternalPriceVersionStatus.Approved) return InternalPriceDisplayStatus.Draft;
        if (info.EffectiveFrom.Date > today.Date) return InternalPriceDisplayStatus.Upcoming;
        var end = EffectiveEnd(info, all, null);
        if (info.EffectiveTo != null && info.EffectiveTo.Value.Date < today.Date) return InternalPriceDisplayStatus.Expired;
        if (end != null && end.Value < today.Date) return InternalPriceDisplayStatus.Superseded;
        return InternalPriceDisplayStatus.Active;
    }

    private static bool SameAudience(InternalPriceVersionInfo a, InternalPriceVersionInfo b, int? agencyId) =>
        a.IsNetworkWide == b.IsNetworkWide
        && (a.IsNetworkWide || (agencyId.HasValue ? b.Covers(agencyId) : a.AgencyIds.Intersect(b.AgencyIds).Any()));

    private static bool DatesCross(InternalPriceVersionInfo a, InternalPriceVersionInfo b) =>
        (a.EffectiveTo == null || b.EffectiveFrom.Date <= a.EffectiveTo.Value.Date)
        && (b.EffectiveTo == null || a.EffectiveFrom.Date <= b.EffectiveTo.Value.Date);

    private static string Day(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
