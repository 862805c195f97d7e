/*
 * Returns the ids of unlocked master users and operators who match a set of news audiences within
 * the given scope, in ascending order. It loads the agency tree and a slim user projection. It
 * then runs UserMatchesAudience on each user in memory, so the audience check can use the tree
 * outside the database query.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    public async Task<List<int>> GetAudienceMatchingReadyUserIdsAsync(
        InternalNewsAudienceScope audienceScope,
        IReadOnlyCollection<InternalNewsAudience> audiences)
    {
        // With no audiences nothing can match, so the method returns before loading the tree or
        // querying users.
        if (audiences.Count == 0)
        {
            return [];
        }

        var now = DateTimeHelper.CurrentTime();
        var tree = await _contexts.LoadAgencyTreeAsync();
        var users = await _users.Query()
            .Where(u =>
                (u.UserType == UserType.MasterUser || u.UserType == UserType.Operator) &&
                (u.LockoutEnd == null || u.LockoutEnd <= now))
            .Select(u => new
            {
                u.Id,
                u.UserType,
                u.PermissionId,
                u.AgencyId
            })
            .ToListAsync();

        // Sorting by id makes the result order independent of the row order the database returns.
        return users
            .Where(u => UserMatchesAudience(audienceScope, u.Id, u.UserType, u.PermissionId, u.AgencyId, tree, audiences))
            .Select(u => u.Id)
            .OrderBy(id => id)
            .ToList();
    }
}
