/*
 * Declares configuration of leave types and leave balances. Leave types get paged search,
 * create-or-update, delete by Guid and a list of the active ones. Balances get paged search and a
 * single create-or-update that takes an adjustment model.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface ILeaveConfigService
{
    Task<SmartTableResult<LeaveTypeItem>> SearchLeaveTypesAsync(SmartTableParam param);
    Task<BaseResult> CreateOrUpdateLeaveTypeAsync(LeaveTypeModel model);
    Task<BaseResult> DeleteLeaveTypeAsync(Guid id);
    Task<List<LeaveTypeItem>> GetActiveLeaveTypesAsync();
    Task<SmartTableResult<LeaveBalanceItem>> SearchBalancesAsync(SmartTableParam param);
    Task<BaseResult> CreateOrUpdateBalanceAsync(LeaveBalanceAdjustModel model);
}
