/*
 * Finds publisher candidates for an acting user by matching a keyword against full name and
 * username. Every master user and operator other than the actor is loaded once as a projection.
 * That list is filtered in memory by text match, lockout and the actor's publisher scope from
 * LoadPublisherScopeAsync. Each result is labeled from full permission and agency name tables.
 * Results are ordered by full name, then username, and cut to the search limit.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService
{
    public async Task<List<InternalNewsUserOptionItem>> SearchPublisherUserCandidatesAsync(
        string keyword,
        InternalNewsActor actor)
    {
        var normalizedKeyword = keyword.Trim();
        // Keywords shorter than three characters after trimming return an empty list before any
        // query runs.
        if (normalizedKeyword.Length < 3)
        {
            return [];
        }

        var tree = await _contexts.LoadAgencyTreeAsync();
        var users = await _users.Query()
            .Where(u =>
                u.Id != actor.UserId &&
                (u.UserType == UserType.MasterUser || u.UserType == UserType.Operator))
            .Select(u => new
            {
                u.Id,
                u.FullName,
                u.UserName,
                u.AgencyId,
                u.UserType,
                u.PermissionId,
                u.LockoutEnd
            })
            .ToListAsync();
        // Lockout is checked in memory here rather than in the query. A user whose LockoutEnd
        // equals now already counts as unlocked.
        var now = DateTimeHelper.CurrentTime();
        var matchedUserIds = users
            .Where(u => SearchTextMatches(u.FullName, u.UserName, normalizedKeyword, InternalNewsConstant.User.SearchLimit))
            .Select(u => u.Id)
            .ToHashSet();
        // Only users whose ids are in the scope's UserIds pass the final filter, whatever their
        // text match.
        var scope = await LoadPublisherScopeAsync(actor, InternalNewsConstant.User.SearchLimit);
        var permissionNames = (await _contexts.Permissions.Query()
                .Select(p => new { p.Id, p.Name })
                .ToListAsync())
            .ToDictionary(p => p.Id, p => p.Name);
        var agencyNames = (await _contexts.Agencies.Query()
                .Select(a => new { a.Id, a.Name })
                .ToListAsync())
            .ToDictionary(a => a.Id, a => a.Name);

        // Take runs after every filter, so the limit counts only eligible matches. For example,
        // with a limit of 20 and 25 eligible users, the first 20 by name are returned.
        return users
            .Where(u => (u.LockoutEnd == null || u.LockoutEnd <= now) && scope.UserIds.Contains(u.Id))
            .Where(u => matchedUserIds.Contains(u.Id))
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
