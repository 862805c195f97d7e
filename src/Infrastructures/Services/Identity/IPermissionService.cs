/*
 * Declares permission management: create, update and delete by id, role lookups, assigning a
 * permission to a user or removing it, role checks by name, and paged search.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IPermissionService
{
    Task<Permission> CreatePermissionAsync(string name, string description, List<int> roleIds);
    Task<Permission> UpdatePermissionAsync(int permissionId, string name, string description, List<int> roleIds);
    Task<bool> DeletePermissionAsync(int permissionId);
    Task<BaseResult> AssignPermissionToUserAsync(int userId, int permissionId);
    /// <summary>
    /// Takes only the user id, while assigning also names the permission.
    /// </summary>
    Task<bool> RemovePermissionFromUserAsync(int userId);
    Task<List<Permission>> GetAllPermissionsAsync();
    Task<Permission?> GetPermissionByIdAsync(int permissionId);
    Task<List<Role>> GetRolesInPermissionAsync(int permissionId);
    Task<bool> UserHasRoleAsync(int userId, string roleName);
    Task<SmartTableResult<Permission>> SearchAsync(SmartTableParam param);
    Task<List<Role>> GetAllAvailableRolesAsync();
    /// <summary>
    /// Model-based writes return a PermissionResult. CreatePermissionAsync and
    /// UpdatePermissionAsync instead take the name, description and role ids directly and return
    /// the Permission entity.
    /// </summary>
    Task<PermissionResult> CreateOrUpdate(PermissionModel model);
    Task<PermissionModel> GetById(int id);
    Task<PermissionResult> UpdatePermissionRoles(PermissionRoleModel model);
}
