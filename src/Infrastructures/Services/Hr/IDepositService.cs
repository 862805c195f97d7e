using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// Deposits and salary advances tracked per employee, with provisional balance changes made through
/// wallet transfers.
/// </summary>
public interface IDepositService
{
    /// <summary>
    /// Tạo ứng lương qua Wallet Transfer: Nhân viên chuyển khoản cho user hiện tại
    /// Tự động tạo 1 chứng từ thu duy nhất, trigger cộng ProvisionalBalance ở event handler
    /// </summary>
    Task<BaseResult> CreateSalaryAdvanceAsync(
        int targetUserId,
        decimal amount,
        string? note,
        CurrentUser currentUser);

    /// <summary>
    /// Tạo hoàn cọc qua Wallet Transfer: User hiện tại chuyển khoản cho nhân viên
    /// Tự động tạo 1 chứng từ chi duy nhất, trigger trừ ProvisionalBalance ở event handler
    /// </summary>
    Task<BaseResult> CreateRefundAsync(
        int targetUserId,
        decimal amount,
        string? note,
        CurrentUser currentUser);

    /// <summary>
    /// Each Record method takes the voucher or payroll id it comes from, so every balance change
    /// can be traced to its document.
    /// </summary>
    Task<BaseResult> RecordDepositReceivedAsync(
        int userId,
        decimal amount,
        Guid incomeId,
        CurrentUser currentUser);

    Task<BaseResult> RecordRefundPaidAsync(
        int userId,
        decimal amount,
        Guid expenseId,
        CurrentUser currentUser);
    
    Task<BaseResult> RecordAdvancePaidAsync(
        int userId,
        decimal amount,
        Guid expenseId,
        CurrentUser currentUser);

    Task RecordPayrollDepositAsync(
        int userId,
        decimal amount,
        Guid payrollId,
        CurrentUser currentUser);

    Task RecordPayrollAdvanceSettleAsync(
        int userId,
        decimal amount,
        Guid payrollId,
        CurrentUser currentUser);

    /// <summary>
    /// Reverses both the deposit part and the advance part of one payroll, so the amounts passed
    /// should match what was recorded for that payrollId.
    /// </summary>
    Task RevertPayrollAsync(
        int userId,
        decimal depositAmount,
        decimal advanceAmount,
        Guid payrollId,
        CurrentUser currentUser);

    Task<List<TransactionItem>> GetHistoryAsync(int userId);

    Task<SmartTableResult<TransactionItem>> SearchAsync(SmartTableParam param);

    /// <summary>
    /// The result is typed as object, so callers must know its shape.
    /// </summary>
    Task<object> GetBalanceAsync(int userId);
}
