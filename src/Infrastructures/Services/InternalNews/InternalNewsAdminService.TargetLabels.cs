/*
 * Maps each audience target to a display label, keyed by audience kind and target id. Permission
 * and agency names come from one query per kind over the ids TargetIds collects, user names come
 * from AuthorNamesAsync, and author-agency-type labels are computed from the enum with no query.
 * Kinds not handled here get no entry.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    private async Task<Dictionary<(InternalNewsAudienceKind, int?), string>> BuildTargetNamesAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences)
    {
        var map = new Dictionary<(InternalNewsAudienceKind, int?), string>();

        var permissionIds = TargetIds(audiences, InternalNewsAudienceKind.Permission);
        var permissionInfo = await _permissions.QueryAll()
            .Where(p => permissionIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToListAsync();

        // Ids with no matching permission row get no entry, and found ones get the name after a
        // group prefix.
        foreach (var permission in permissionInfo)
            map[(InternalNewsAudienceKind.Permission, permission.Id)] = $"Nhóm {permission.Name}";

        var agencyIds = TargetIds(audiences, InternalNewsAudienceKind.Agency);
        var agencyNames = await _agencies.QueryAll()
            .Where(a => agencyIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Name })
            .ToListAsync();

        foreach (var agency in agencyNames)
            map[(InternalNewsAudienceKind.Agency, agency.Id)] = agency.Name ?? $"Đơn vị {agency.Id}";

        var userNames = await AuthorNamesAsync(TargetIds(audiences, InternalNewsAudienceKind.User));

        foreach (var pair in userNames)
            map[(InternalNewsAudienceKind.User, pair.Key)] = pair.Value;

        foreach (var audience in audiences.Where(a =>
                     a.Kind == InternalNewsAudienceKind.AuthorAgencyType && a.TargetId.HasValue))
        {
            // The indexer overwrites, so repeated targets leave one entry.
            map[(audience.Kind, audience.TargetId!.Value)] = AgencyTypeLabel((AgencyType)audience.TargetId);
        }

        return map;
    }
}
