/*
 * Declares payroll records per employee and period: search, creation, lookups by id, period, user
 * and pending state, and deletion. Records also pass through a confirmation step, being sent for
 * confirmation and then confirmed with a PayrollConfirmModel. CalculateExpectedAsync takes the
 * same CreatePayrollModel as CreatePayrollAsync, plus a user id, and returns a computed record
 * item.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IPayrollService
{
    Task<SmartTableResult<EmployeePayrollRecordItem>> SearchAsync(SmartTableParam param);
    Task<BaseResult> CreatePayrollAsync(CreatePayrollModel model, CurrentUser currentUser);
    Task<List<EmployeePayrollRecordItem>> GetByPeriodAsync(int month, int year);
    Task<EmployeePayrollRecordItem?> GetByIdAsync(Guid id);
    Task<List<EmployeePayrollRecordItem>> GetByUserIdAsync(int userId);
    Task<EmployeePayrollRecordItem?> GetMyPayrollAsync(int userId, int month, int year);
    Task<EmployeePayrollRecordItem?> GetMyPendingPayrollAsync(int userId);
    Task<BaseResult> DeleteAsync(Guid id);
    Task<BaseResult> SendForConfirmationAsync(Guid id, CurrentUser currentUser);
    Task<BaseResult> ConfirmPayrollAsync(PayrollConfirmModel model, CurrentUser currentUser);
    Task<EmployeePayrollRecordItem> CalculateExpectedAsync(CreatePayrollModel model, int userId, CurrentUser currentUser);

    /// <summary>
    /// Two synchronous helpers turn a total number of hours, given as a double, into the decimal
    /// value each method names.
    /// </summary>
    decimal CalculateWorkCredits(double totalHours);
    decimal CalculateOvertimeKips(double totalHours);

    Task<List<TeamMemberRevenueItem>> GetTeamRevenueDetailsAsync(int teamLeaderId, int month, int year);
}
