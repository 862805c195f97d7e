/*
 * Finds a user's most recent payroll record that has been issued and reports it as a payslip
 * status summary. The stored payroll status and the status of any linked expense both go to
 * PayrollStatusRules.Effective, and its result supplies both the status and its description.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class MyPayslipStatusService : IMyPayslipStatusService
{
    private readonly IRepository<EmployeePayrollRecord> _payrollRepo;

    public MyPayslipStatusService(IRepository<EmployeePayrollRecord> payrollRepo)
    {
        _payrollRepo = payrollRepo;
    }

    public async Task<MyPayslipStatusItem> GetLatestAsync(int userId)
    {
        // Year is sorted before month, so 2024/1 comes ahead of 2023/12. A record with no linked
        // expense projects a null ExpenseStatus.
        var record = await _payrollRepo.Query()
            .Where(p => p.UserId == userId && p.Status != PayrollStatus.NOT_ISSUED)
            .OrderByDescending(p => p.Year)
            .ThenByDescending(p => p.Month)
            .Select(p => new { p.Month, p.Year, p.Status, ExpenseStatus = p.Expense != null ? (ExpenseStatus?)p.Expense.Status : null })
            .FirstOrDefaultAsync();

        // When the user has no issued record, only HasPayslip is set and the other fields keep
        // their defaults.
        if (record == null)
            return new MyPayslipStatusItem { HasPayslip = false };

        var effectiveStatus = PayrollStatusRules.Effective(record.Status, record.ExpenseStatus);

        return new MyPayslipStatusItem
        {
            HasPayslip = true,
            Month = record.Month,
            Year = record.Year,
            Status = effectiveStatus,
            StatusName = effectiveStatus.GetDescription()
        };
    }
}
