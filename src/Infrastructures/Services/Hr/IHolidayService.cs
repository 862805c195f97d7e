/*
 * Declares holiday management: paged search, a single create-or-update entry point for a
 * HolidayModel, delete by Guid, and the list of holidays for a given year.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IHolidayService
{
    Task<SmartTableResult<HolidayItem>> SearchAsync(SmartTableParam param);

    Task<BaseResult> CreateOrUpdateAsync(HolidayModel model);

    Task<BaseResult> DeleteAsync(Guid id);

    Task<List<HolidayItem>> GetByYearAsync(int year);
}
