using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Who a post reaches and who can be picked as a single recipient. Both follow the reader rules of
/// <see cref="InternalNewsVisibilityResolver"/>: only internal accounts (staff and agency staff)
/// ever read the board.
/// </summary>
public partial class InternalNewsAdminService
{
    private const int AudienceUserSearchLimit = 20;

    /// <summary>
    /// Active, unlocked internal users who would see a post of this scope and these audience rows
    /// (founders see every post but are recipients only when a row names them).
    /// </summary>
    public async Task<List<int>> ResolveRecipientsAsync(
        InternalNewsAudienceScope audienceScope,
        IReadOnlyCollection<InternalNewsAudience> audiences)
    {
        if (audiences == null || audiences.Count == 0) return [];

        var now = DateTimeHelper.CurrentTime();
        var tree = await _contexts.LoadAgencyTreeAsync();
        var users = await _users.Query()
            .Where(u => (u.UserType == UserType.InternalUser || u.UserType == UserType.AgencyUser)
                        && (!u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= now))
            .Select(u => new { u.Id, u.UserType, u.PermissionId, u.AgencyId })
            .ToListAsync();

        return users
            .Where(u => UserMatchesAudience(audienceScope, u.Id, u.UserType, u.PermissionId, u.AgencyId, tree, audiences))
            .Select(u => u.Id)
            .OrderBy(id => id)
            .ToList();
    }

    /// <summary>
    /// Internal users matching the keyword (two characters at least) by name or login, that the
    /// publisher may target: anyone for a company-level publisher, otherwise users of the units
    /// they manage. The first twenty by name.
    /// </summary>
    public async Task<List<InternalNewsUserOptionItem>> SearchAudienceUsersAsync(string keyword, InternalNewsActor actor)
    {
        var k = keyword?.Trim();
        if (string.IsNullOrEmpty(k) || k.Length < 2) return [];

        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
        if (!scope.CanManage) return [];

        var now = DateTimeHelper.CurrentTime();
        var query = _users.Query()
            .Where(u => (u.UserType == UserType.InternalUser || u.UserType == UserType.AgencyUser)
                        && (!u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= now)
                        && (u.FullName.Contains(k) || u.UserName.Contains(k)));
        if (!scope.CanPublishAll)
        {
            var ids = scope.ManageableAgencyIds.Select(id => (int?)id).ToList();
            query = query.Where(u => ids.Contains(u.AgencyId));
        }

        var users = await query.OrderBy(u => u.FullName).ThenBy(u => u.UserName).Take(AudienceUserSearchLimit)
            .Select(u => new { u.Id, u.FullName, u.UserName, u.AgencyId })
            .ToListAsync();

        var agencyIds = users.Where(u => u.AgencyId.HasValue).Select(u => u.AgencyId!.Value).Distinct().ToList();
        var agencies = agencyIds.Count == 0
            ? []
            : await _agencies.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Name, a.AgencyType })
                .ToListAsync();
        var byId = agencies.ToDictionary(a => a.Id);

        return users.Select(u =>
        {
            var agency = u.AgencyId is int id && byId.TryGetValue(id, out var a) ? a : null;
            return new InternalNewsUserOptionItem
            {
                Id = u.Id,
                Name = string.IsNullOrWhiteSpace(u.FullName) ? u.UserName ?? string.Empty : u.FullName,
                UserName = u.UserName ?? string.Empty,
                AgencyId = u.AgencyId,
                AgencyName = agency?.Name,
                IsFranchise = agency != null && !InternalNewsVisibilityResolver.IsLadaAgency(agency.AgencyType),
            };
        }).ToList();
    }

    /// <summary>
    /// Whether a post of this scope and these audience rows reaches the user, by the reader rules
    /// (a founder's see-all is not counted: founders are recipients only when a row names them).
    /// </summary>
    private static bool UserMatchesAudience(InternalNewsAudienceScope audienceScope, int userId, UserType userType,
        int? permissionId, int? agencyId, AgencyTree tree, IReadOnlyCollection<InternalNewsAudience> audiences)
        => InternalNewsVisibilityResolver.MatchesAny(audienceScope, audiences,
            InternalNewsVisibilityResolver.CreateViewer(userId, false, userType, permissionId, agencyId, tree));

    /// <summary>Display names of post authors by user id; unknown ids are left out.</summary>
    private Task<Dictionary<int, string>> AuthorNamesAsync(IEnumerable<int> userIds)
        => UserNamesAsync(userIds ?? []);
}
