/*
 * Derives the effective payroll status, treating a paid payroll as draft while its expense is
 * still a draft.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public static class PayrollStatusRules
{
    public static PayrollStatus Effective(PayrollStatus status, ExpenseStatus? expenseStatus)
    {
        // A null expense status leaves the status unchanged.
        if (status == PayrollStatus.Paid && expenseStatus == ExpenseStatus.Draft)
        {
            return PayrollStatus.Draft;
        }

        return status;
    }
}
