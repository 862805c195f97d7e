/*
 * Declares reading an employee's salary configuration as the current one, those for one month, or
 * the full history, and saving a configuration.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IEmployeeSalaryConfigService
{
    Task<EmployeeSalaryConfigItem?> GetCurrentConfigAsync(int userId);
    /// <summary>
    /// Returns a list, so one month can yield more than one configuration.
    /// </summary>
    Task<List<EmployeeSalaryConfigItem>> GetConfigsForPeriodAsync(int userId, int month, int year);
    Task<List<EmployeeSalaryConfigItem>> GetConfigHistoryAsync(int userId);
    Task<BaseResult> CreateOrUpdateAsync(EmployeeSalaryConfigModel model, CurrentUser currentUser);
}
