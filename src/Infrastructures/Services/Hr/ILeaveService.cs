/*
 * Declares the leave request workflow, grouped by who acts. Employees create, cancel and list
 * their own requests and balances by user id. Managers see the requests pending for a manager id
 * and approve or reject them. HR sees pending and all requests and gives its own approval or
 * rejection. Approve and reject at both levels take the same LeaveApprovalModel plus the acting
 * CurrentUser.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface ILeaveService
{
    // ═══ EMPLOYEE ═══
    Task<BaseResult> CreateLeaveRequestAsync(CreateLeaveRequestModel model, CurrentUser currentUser);
    Task<BaseResult> CancelLeaveRequestAsync(Guid id, CurrentUser currentUser);
    Task<List<LeaveRequestItem>> GetMyLeaveRequestsAsync(int userId, int? year);
    Task<List<LeaveBalanceItem>> GetMyLeaveBalancesAsync(int userId, int year);

    // ═══ MANAGER ═══
    Task<SmartTableResult<LeaveRequestItem>> GetPendingForManagerAsync(SmartTableParam param, int managerId);
    Task<BaseResult> ManagerApproveAsync(LeaveApprovalModel model, CurrentUser currentUser);
    Task<BaseResult> ManagerRejectAsync(LeaveApprovalModel model, CurrentUser currentUser);

    // ═══ HR ═══
    Task<SmartTableResult<LeaveRequestItem>> GetPendingForHrAsync(SmartTableParam param);
    Task<SmartTableResult<LeaveRequestItem>> SearchAllAsync(SmartTableParam param);
    Task<BaseResult> HrApproveAsync(LeaveApprovalModel model, CurrentUser currentUser);
    Task<BaseResult> HrRejectAsync(LeaveApprovalModel model, CurrentUser currentUser);

    // ═══ CALC ═══
    int CalculateWorkingDays(DateTime fromDate, DateTime toDate, List<DateTime> holidays);
}
