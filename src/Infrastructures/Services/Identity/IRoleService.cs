/*
 * Declares role administration: paged search, a role list for a given current user id, and lookup
 * as an editable RoleModel. It also covers create-or-update, delete, and SetRoleAsync driven by a
 * SetRoleModel.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IRoleService
{
    Task<SmartTableResult<RoleItem>> SearchAsync(SmartTableParam param);

    Task<List<RoleItem>> GetRolesAsync(int currentUserId);

    Task<RoleModel> GetByIdAsync(int roleId);

    Task<BaseResult> CreateOrUpdateAsync(RoleModel model);

    Task<BaseResult> DeleteAsync(int roleId);
    Task<BaseResult> SetRoleAsync(SetRoleModel model);
}
