/*
 * Adds permission, permission-role, refresh token and user preference tables to the partial
 * LadaDbContext, saved through the same context as every other set.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    // Users, Roles, UserRoles, UserClaims ... come from IdentityDbContext.
    public DbSet<Permission> Permissions { get; set; }
    public DbSet<PermissionRole> PermissionRoles { get; set; }
    public DbSet<RefreshToken> RefreshTokens { get; set; }
    public DbSet<UserPreference> UserPreferences { get; set; }
}
