/*
 * Declares listing all driver salary scales, one combined create-or-update call that takes the
 * acting user, and deletion by Guid.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IDriverSalaryScaleService
{
    Task<List<DriverSalaryScaleItem>> GetAllAsync();
    Task<BaseResult> CreateOrUpdateAsync(DriverSalaryScaleModel model, CurrentUser currentUser);
    Task<BaseResult> DeleteAsync(Guid id);
}
