/*
 * Declares how HR permission mappings are listed and saved, and how an EmployeeCategory is
 * resolved from either a permission id or a user id. Saving takes the acting user's int id, not a
 * CurrentUser.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IHrPermissionMappingService
{
    Task<List<HrPermissionMappingItem>> GetAllAsync();
    Task<BaseResult> SaveAsync(UpdateHrPermissionMappingModel model, int userId);
    Task<EmployeeCategory> GetCategoryByPermissionIdAsync(int permissionId);
    Task<EmployeeCategory> GetCategoryByUserIdAsync(int userId);
}
