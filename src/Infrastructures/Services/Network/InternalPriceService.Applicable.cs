/*
 * Builds, for one agency and one day, the effective and next upcoming internal price table of
 * every table kind. GetApplicableAsync first settles which agency the actor may view, then per
 * kind loads published versions, lets InternalPriceResolver pick current and upcoming, fetches
 * their cells in one query and shapes them with route distance bounds from RouteInfoAsync. Access
 * or lookup problems come back as Fail or Forbidden results.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.EntityFrameworkCore;

/// <summary>Thực thi <see cref="IInternalPriceService"/>.</summary>
public partial class InternalPriceService : IInternalPriceService
{
    /// <inheritdoc />
    public async Task<InternalPriceResult<InternalPriceApplicableItem>> GetApplicableAsync(
        int? agencyId, DateTime? date, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // An explicit agencyId counts only when positive; otherwise the actor's own agency is used
        // if allowed, else 0, e.g. null agencyId with CanViewOwn false gives 0.
        var target = agencyId is > 0 ? agencyId.Value : access.CanViewOwn ? access.OwnAgencyId : 0;
        // A zero target means see-all users must pick an agency, while others are not linked to
        // one.
        if (target <= 0) return access.CanSeeAll
            ? InternalPriceResult<InternalPriceApplicableItem>.Fail("Chọn bưu cục cần xem.")
            : InternalPriceResult<InternalPriceApplicableItem>.Forbidden(
                "Tài khoản chưa gắn với bưu cục nhượng quyền nào.");
        if (!access.CanAccessAgency(target))
            return InternalPriceResult<InternalPriceApplicableItem>.Forbidden(
                "Bưu cục chỉ xem được bảng giá của chính mình.");

        var agency = await _agencyRepo.Query().Where(a => a.Id == target)
            .Select(a => new { a.Id, a.Code, a.Name }).FirstOrDefaultAsync();
        if (agency == null) return InternalPriceResult<InternalPriceApplicableItem>.Fail("Không tìm thấy bưu cục.");

        // Users without see-all rights always get today, ignoring the requested date; the time
        // part is dropped either way.
        var day = !access.CanSeeAll ? Today : (date ?? Today).Date;
        var routeInfo = await RouteInfoAsync();
        var item = new InternalPriceApplicableItem
        {
            AgencyId = agency.Id, AgencyCode = agency.Code ?? "", AgencyName = agency.Name ?? "", Date = day,
        };

        foreach (var kind in Enum.GetValues<InternalPriceTableKind>())
        {
            // All published versions of the kind are passed on, so the resolver can choose by
            // agency and day.
            var versions = await _versionRepo.Query()
                .Where(v => v.Kind == kind && v.Status == InternalPriceVersionStatus.Published)
                .ToListAsync();
            var infos = await LoadInfosAsync(versions);
            var current = InternalPriceResolver.Resolve(infos.Values, kind, target, day);
            var upcoming = InternalPriceResolver.NextApplicable(infos.Values, kind, target, day);

            // Deduplicated so a version that is both current and upcoming has its cells loaded
            // once; an empty list skips the query.
            var ids = new[] { current?.Id, upcoming?.Version.Id }.Where(x => x.HasValue).Select(x => x!.Value)
                .Distinct().ToList();
            var cells = ids.Count == 0 ? new List<InternalPriceCell>()
                : await _cellRepo.Query().Where(c => ids.Contains(c.VersionId)).ToListAsync();

            item.Tables.Add(new InternalPriceApplicableTable
            {
                Kind = kind, KindCode = InternalPriceRules.KindCode(kind), KindName = InternalPriceRules.KindName(kind),
                Current = Shape(versions, cells, routeInfo, current, current?.EffectiveFrom ?? day),
                Upcoming = upcoming == null ? null : Shape(versions, cells, routeInfo, upcoming.Version, upcoming.From),
            });
        }

        return InternalPriceResult<InternalPriceApplicableItem>.Ok(item);
    }

    /// <summary>Khoảng cách tối thiểu/tối đa của từng tuyến, theo mã tuyến.</summary>
    private async Task<Dictionary<int, (int min, int max)>> RouteInfoAsync()
    {
        var routes = await _routeRepo.QueryAll().Select(r => new { r.Id, r.DistanceMin, r.DistanceMax })
            .ToListAsync();
        // Missing distance bounds become 0.
        return routes.ToDictionary(r => r.Id, r => (r.DistanceMin ?? 0, r.DistanceMax ?? 0));
    }
}
