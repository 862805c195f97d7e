/*
 * Declares payroll adjustments keyed by month and year. They can be listed for one user in a
 * period or for everyone in it. Create and update take the acting user, and delete is by Guid.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IPayrollAdjustmentService
{
    Task<List<PayrollAdjustmentItem>> GetByUserAndPeriodAsync(int userId, int month, int year);
    Task<List<PayrollAdjustmentItem>> GetByPeriodAsync(int month, int year);
    Task<BaseResult> CreateAsync(PayrollAdjustmentModel model, CurrentUser currentUser);
    Task<BaseResult> UpdateAsync(PayrollAdjustmentModel model, CurrentUser currentUser);
    Task<BaseResult> DeleteAsync(Guid id);
}
