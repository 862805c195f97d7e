/*
 * Resolves the role names of a user, combining roles assigned directly through ASP.NET Core
 * Identity with roles linked to the user's permission record. The work runs inside a factory
 * passed to the cache service under a per-user key, so the database is read only when that factory
 * is invoked. The factory looks up the user, reads their direct roles, adds any permission roles
 * not already present, and returns the merged list.
 */
using Soldevel.BackEnd.Infrastructures.Caching;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    public class UserRoleResolver : IUserRoleResolver
    {
        private readonly UserManager<User> _userManager;
        private readonly LadaDbContext _dbContext;
        private readonly ICacheService _cacheService;
        private readonly ILogger<UserRoleResolver> _logger;

        public UserRoleResolver(
            UserManager<User> userManager,
            LadaDbContext dbContext,
            ICacheService cacheService,
            ILogger<UserRoleResolver> logger)
        {
            _userManager = userManager;
            _dbContext = dbContext;
            _cacheService = cacheService;
            _logger = logger;
        }

        public async Task<List<string>> GetRolesAsync(int userId)
        {
            // Calls for the same id use the same key; for example, user 42 maps to "UserRoles:42".
            var cacheKey = $"UserRoles:{userId}";

            var roles = await _cacheService.GetOrCreateAsync(cacheKey, async () =>
            {
                _logger.LogInformation("Cache MISS — Loading roles from DB for user {UserId}", userId);

                var user = await _userManager.FindByIdAsync(userId.ToString());
                // An unknown id gives an empty list instead of an exception, so callers see a user
                // with no roles.
                if (user == null)
                {
                    _logger.LogWarning("User {UserId} not found in DB", userId);
                    return new List<string>();
                }

                // ToList gives a mutable list that the permission roles below are appended to.
                var directRoles = (await _userManager.GetRolesAsync(user)).ToList();

                // Get PermissionRole roles if applicable
                if (user.PermissionId.HasValue && user.PermissionId.Value > 0)
                {
                    // This query runs only when PermissionId is set and positive, and it selects
                    // the names of the roles linked to that permission.
                    var permissionRoles = await _dbContext.Set<PermissionRole>()
                        .Where(pr => pr.PermissionId == user.PermissionId.Value)
                        .Include(pr => pr.Role)
                        .Select(pr => pr.Role.Name)
                        .ToListAsync();

                    _logger.LogInformation(
                        "User {UserId} | PermissionId={PermissionId} | DirectRoles=[{DirectRoles}] | PermissionRoles=[{PermissionRoles}]",
                        userId, user.PermissionId.Value,
                        string.Join(", ", directRoles),
                        string.Join(", ", permissionRoles));

                    foreach (var pr in permissionRoles)
                    {
                        // Null or empty names are skipped, and the match is case-sensitive; direct
                        // [Admin] plus permission [Admin, Editor, null] gives [Admin, Editor].
                        if (!string.IsNullOrEmpty(pr) && !directRoles.Contains(pr))
                            directRoles.Add(pr);
                    }
                }
                else
                {
                    _logger.LogInformation(
                        "User {UserId} | No PermissionId | DirectRoles=[{DirectRoles}]",
                        userId, string.Join(", ", directRoles));
                }

                _logger.LogInformation(
                    "User {UserId} | Final merged roles ({Count}): [{Roles}]",
                    userId, directRoles.Count, string.Join(", ", directRoles));

                // Direct roles keep their original order at the front, and permission roles follow
                // in query order.
                return directRoles;
            }, CacheKeys.TTL.UserRoles, null, CacheItemPriority.High);

            return roles;
        }
    }
}
