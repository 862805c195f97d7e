/*
 * Declares one lookup: the role names held by a user id.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IUserRoleResolver
{
    Task<List<string>> GetRolesAsync(int userId);
}
