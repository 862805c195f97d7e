/*
 * Declares a role migration in separate steps: creating new roles, creating default permission
 * groups and moving users. A check reports completion, and RunFullMigrationAsync returns one
 * MigrationResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IRoleMigrationService
{
    Task<List<string>> CreateNewRolesAsync();

    Task<List<string>> CreateDefaultPermissionGroupsAsync();

    Task<int> MigrateUsersToPermissionGroupsAsync();

    Dictionary<string, string> GetNewRolesToCreate();

    Dictionary<string, string> GetOldRoleToPermissionMapping();

    Task<bool> IsMigrationCompletedAsync();

    Task<MigrationResult> RunFullMigrationAsync();
}
