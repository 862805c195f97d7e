/*
 * Holds a migration outcome: success flag, migrated-user count, created role and permission names,
 * error strings and a message, lists starting empty.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    public class MigrationResult
    {
        public bool Success { get; set; }
        public int MigratedUsers { get; set; }
        public List<string> CreatedRoles { get; set; } = new();
        public List<string> CreatedPermissions { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public string Message { get; set; } = string.Empty;
    }
}
