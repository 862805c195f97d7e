/*
 * Builds a daily cost-control report for a date range. It loads the qualifying expenses and all
 * non-deleted expense categories, makes one column per local calendar day, and sums the amounts
 * for each category and day. It then arranges the categories into a parent/child tree, and each
 * row's total includes its descendants. The result also carries per-day totals, a grand total and
 * a rounded daily average.
 */
using AutoMapper;
using Lada.Framework.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        public async Task<CostControlReportResult?> GetCostControlReportAsync(DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Widens the range to whole local days, so a start of 10:30 becomes 00:00 of that day
            // and the end becomes the last moment of its day.
            var startOfDay = startDate.ToLocalTime().StartOfDay();
            var endOfDay = endDate.ToLocalTime().EndOfDay();

            // Budget and Receive expenses count while pending or confirmed and are dated by
            // creation time. All other methods must be confirmed and are dated by their payment
            // date.
            var expenses = await _expenseRepository.Query()
                .Where(e =>
                    !e.IsDeleted &&
                    ((e.PaymentMethod != ExpensePaymentMethod.Budget &&
                      e.PaymentMethod != ExpensePaymentMethod.Receive &&
                      e.Status == ExpenseStatus.Confirmed &&
                      e.PaymentsDate != null &&
                      e.PaymentsDate.Value >= startOfDay && // از شروع برنده روز شروع
                      e.PaymentsDate.Value <= endOfDay) ||   // تا پایان برنده روز پایان
                     (
                       (e.PaymentMethod == ExpensePaymentMethod.Budget || e.PaymentMethod == ExpensePaymentMethod.Receive) &&
                       (e.Status == ExpenseStatus.Pending || e.Status == ExpenseStatus.Confirmed) &&
                       // پرداخت‌هایی که در بازه ایجاد شده‌اند
                       (e.CreatedTime >= startOfDay && e.CreatedTime <= endOfDay)
                     )))
                .Select(e => new
                {
                    e.ExpenseCategoryId,
                    e.Amount,
                    EffectiveDate = (e.PaymentMethod == ExpensePaymentMethod.Budget || e.PaymentMethod == ExpensePaymentMethod.Receive) ? e.CreatedTime : e.PaymentsDate!.Value,
                })
                .ToListAsync();

            var allCategories = await _expenseCategoryRepository.Query()
                .Where(c => !c.IsDeleted)
                .OrderBy(c => c.DisplayOrder)
                .Select(c => new { c.Id, c.Name, c.ParentId, c.DisplayOrder })
                .ToListAsync();

            var dateColumns = new List<string>();
            var currentDate = startOfDay.ToLocalTime().Date;
            var endDateOnly = endOfDay.ToLocalTime().Date;

            // Makes one inclusive column per day, so the 1st through the 3rd gives three columns
            // and totalDays is 3.
            while (currentDate <= endDateOnly)
            {
                dateColumns.Add(currentDate.ToString("yyyy-MM-dd"));
                currentDate = currentDate.AddDays(1);
            }

            int totalDays = dateColumns.Count;

            var expenseGrouped = expenses
                .GroupBy(e =>
                {
                    // Keys use the same "yyyy-MM-dd" local-date format as the columns; otherwise
                    // the lookups below would miss. A null effective date falls back to the
                    // current time.
                    var local = (e.EffectiveDate ?? DateTimeOffset.UtcNow).ToLocalTime();
                    return (e.ExpenseCategoryId, Date: local.Date.ToString("yyyy-MM-dd"));
                })
                .ToDictionary(g => (g.Key.ExpenseCategoryId, g.Key.Date), g => g.Sum(x => x.Amount));

            // بازگشتی محاسبه مجموع هر نود با جلوگیری از بازشمارمانی
            decimal CalculateTreeTotal(int categoryId, HashSet<int> visited)
            {
                // Guards against ParentId cycles, because a category already visited in this walk
                // adds 0 instead of recursing forever.
                if (visited.Contains(categoryId)) return 0m;
                visited.Add(categoryId);

                // Counts the category's own amounts only for dates that have a column, then adds
                // each child's subtree total.
                decimal total = dateColumns.Sum(date =>
                    expenseGrouped.TryGetValue((categoryId, date), out var val) ? val : 0m);

                var children = allCategories.Where(c => c.ParentId == categoryId);

                foreach (var child in children)
                {
                    total += CalculateTreeTotal(child.Id, visited);
                }

                return total;
            }

            // Recurses from the roots, where ParentId is null. Siblings keep the DisplayOrder
            // order of the category query, and a row's children are built before the row itself.
            List<CostControlRowItem> BuildTree(int? parentId, string indentPath)
            {
                var items = new List<CostControlRowItem>();
                var children = allCategories.Where(c => c.ParentId == parentId);

                foreach (var child in children)
                {
                    var childNode = BuildTree(child.Id, indentPath + child.Name + "_");

                    // DailyTotals holds only this category's own amounts, while TotalSum covers
                    // the whole subtree. A fresh visited set is used for each row, so the subtree
                    // totals of one row do not affect another.
                    var item = new CostControlRowItem
                    {
                        CategoryId = child.Id,
                        CategoryName = child.Name!,
                        DailyTotals = dateColumns.ToDictionary(
                            date => date,
                            date => expenseGrouped.TryGetValue((child.Id, date), out var val) ? val : 0m),
                        TotalSum = CalculateTreeTotal(child.Id, new HashSet<int>()),
                        Children = childNode
                    };


                    items.Add(item);
                }

                return items;
            }

            var rows = BuildTree(null, "");

            // Root TotalSums already include their descendants, so summing only the top-level rows
            // counts each expense once. This total is taken before SetParentTotals runs.
            decimal grandTotal = rows.Sum(r => r.TotalSum);

            SetParentTotals(rows);



            Dictionary<string, decimal> totalSumPerDate = new();
            foreach (var date in dateColumns)
            {
                // Per-date grand totals add the DailyTotals of the top-level rows only, as they
                // stand after SetParentTotals.
                totalSumPerDate[date] = rows.Sum(r => r.DailyTotals.TryGetValue(date, out var val) ? val : 0m);
            }

            return new CostControlReportResult
            {
                DateColumns = dateColumns,
                Rows = rows,
                GrandDailyTotals = totalSumPerDate,
                GrandTotal = grandTotal,
                GrandAveragePerDay = totalDays > 0 ? Math.Round(grandTotal / totalDays, 0) : 0m,
            };
        }
    }
}
