/*
 * Finds recipient candidates for an acting user by matching a keyword against full name and
 * username. The query loads unlocked master users and operators other than the actor. In memory,
 * the list is narrowed to keyword matches, users whose permission id is in the actor's publisher
 * scope, and users in agencies the actor can see in the agency tree. Labels come from permission
 * names limited to that scope and from all agency names. Results are ordered by full name, then
 * username, and capped at the search limit.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService
{
    public async Task<List<InternalNewsUserOptionItem>> SearchRecipientUserCandidatesAsync(
        string keyword,
        InternalNewsActor actor)
    {
        var normalizedKeyword = keyword.Trim();
        // Trimmed keywords shorter than three characters return no results and skip all database
        // work.
        if (normalizedKeyword.Length < 3)
        {
            return [];
        }

        // Unlike the publisher search, lockout is filtered in the database query here, using the
        // same rule that LockoutEnd at or before now counts as unlocked.
        var now = DateTimeHelper.CurrentTime();
        var tree = await _contexts.LoadAgencyTreeAsync();
        var users = await _users.Query()
            .Where(u =>
                u.Id != actor.UserId &&
                (u.UserType == UserType.MasterUser || u.UserType == UserType.Operator) &&
                (u.LockoutEnd == null || u.LockoutEnd <= now))
            .Select(u => new
            {
                u.Id,
                u.FullName,
                u.UserName,
                u.AgencyId,
                u.UserType,
                u.PermissionId
            })
            .ToListAsync();
        var matchedUserIds = users
            .Where(u => SearchTextMatches(u.FullName, u.UserName, normalizedKeyword, InternalNewsConstant.User.SearchLimit))
            .Select(u => u.Id)
            .ToHashSet();
        // Only the scope's permission ids are used here. The permission filter applies to master
        // users too, not just operators.
        var allowedPermissionIds = (await LoadPublisherScopeAsync(actor, InternalNewsConstant.User.SearchLimit))
            .PermissionIds
            .ToHashSet();
        // Narrowing the name lookup to allowed ids loses nothing, since only users with an allowed
        // permission id reach the labeling step.
        var permissionNames = (await _contexts.Permissions.Query()
                .Where(p => allowedPermissionIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name })
                .ToListAsync())
            .ToDictionary(p => p.Id, p => p.Name);
        var agencyNames = (await _contexts.Agencies.Query()
                .Select(a => new { a.Id, a.Name })
                .ToListAsync())
            .ToDictionary(a => a.Id, a => a.Name);
        // IncludeDescendants decides for this actor whether agencies below the actor's own are
        // visible.
        var visibleAgencyIds = tree.GetVisibleAgencyIds(actor.AgencyId, IncludeDescendants(actor)).ToHashSet();

        return users
            .Where(u => allowedPermissionIds.Contains(u.PermissionId.ToInt()))
            .Where(u => matchedUserIds.Contains(u.Id))
            .Where(u => visibleAgencyIds.Contains(u.AgencyId ?? 0))
            .OrderBy(u => u.FullName)
            .ThenBy(u => u.UserName)
            .Take(InternalNewsConstant.User.SearchLimit)
            .Select(u => new InternalNewsUserOptionItem(
                u.Id,
                u.FullName,
                u.UserName,
                u.AgencyId,
                agencyNames.GetValueOrDefault(u.AgencyId ?? 0),
                u.UserType,
                u.UserType switch
                {
                    UserType.MasterUser => UserType.MasterUser.GetDescription(),
                    UserType.Operator => permissionNames.GetValueOrDefault(u.PermissionId.ToInt(), UserType.Operator.GetDescription()),
                    _ => null
                }))
            .ToList();
    }
}
