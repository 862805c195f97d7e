using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService
    {
        /// <summary>
        /// Gives paid expenses that have no PaymentsDate the time they were last set to Paid in
        /// their history, or their UpdatedTime when the history holds none. Returns the number of
        /// expenses updated.
        /// </summary>
        public async Task<int> BackfillPaymentsDateAsync()
        {
            var expenses = await _expenseRepository.Query()
                .Where(e => !e.IsDeleted && e.Status == ExpenseStatus.Paid && e.PaymentsDate == null)
                .ToListAsync();
            if (expenses.Count == 0) return 0;

            var expenseIds = expenses.Select(e => e.Id).ToList();
            var paidTimes = (await _expenseHistoryRepository.Query()
                    .Where(h => expenseIds.Contains(h.ExpenseId) && h.NewStatus == ExpenseStatus.Paid)
                    .Select(h => new { h.ExpenseId, h.CreatedTime })
                    .ToListAsync())
                .GroupBy(h => h.ExpenseId)
                .ToDictionary(g => g.Key, g => g.Max(h => h.CreatedTime));

            foreach (var expense in expenses)
            {
                expense.PaymentsDate = paidTimes.GetValueOrDefault(expense.Id) ?? expense.UpdatedTime;
                await _expenseRepository.UpdateAsync(expense);
            }

            return expenses.Count;
        }
    }
}
