using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Users holding any of some roles, counted the way IUserRoleResolver counts a user's roles: the
/// user's own Identity roles plus the roles of the user's permission group.
/// </summary>
public static class RoleHolders
{
    public static async Task<HashSet<int>> GetUserIdsAsync(LadaDbContext db, IEnumerable<string> roleNames)
    {
        var names = roleNames.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        if (names.Count == 0) return [];

        var roleIds = await db.Roles.Where(r => r.Name != null && names.Contains(r.Name)).Select(r => r.Id).ToListAsync();
        if (roleIds.Count == 0) return [];

        var direct = await db.UserRoles.Where(ur => roleIds.Contains(ur.RoleId)).Select(ur => ur.UserId).ToListAsync();

        var permissionIds = await db.Set<PermissionRole>().Where(pr => roleIds.Contains(pr.RoleId)).Select(pr => pr.PermissionId).Distinct().ToListAsync();
        var viaGroup = permissionIds.Count == 0
            ? []
            : await db.Users.Where(u => u.PermissionId != null && permissionIds.Contains(u.PermissionId.Value)).Select(u => u.Id).ToListAsync();

        return direct.Concat(viaGroup).ToHashSet();
    }
}
