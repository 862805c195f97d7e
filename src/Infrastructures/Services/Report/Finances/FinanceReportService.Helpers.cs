using System.Globalization;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService
    {
        /// <summary>
        /// ISO week key of a date, e.g. "2026-W03" (the ISO year, so the days around New Year fall
        /// in the week they belong to).
        /// </summary>
        private static string GetWeekKey(DateTimeOffset date)
        {
            var day = date.Date;
            return $"{ISOWeek.GetYear(day)}-W{ISOWeek.GetWeekOfYear(day):D2}";
        }

        /// <summary>
        /// Adds each row's children's daily amounts to its own, bottom-up, so a row's DailyTotals
        /// cover its whole subtree, as its TotalSum already does.
        /// </summary>
        private static void SetParentTotals(List<CostControlRowItem> rows)
        {
            foreach (var row in rows)
            {
                if (row.Children == null || row.Children.Count == 0) continue;
                SetParentTotals(row.Children);
                foreach (var child in row.Children)
                {
                    foreach (var (date, amount) in child.DailyTotals)
                    {
                        row.DailyTotals[date] = row.DailyTotals.GetValueOrDefault(date) + amount;
                    }
                }
            }
        }
    }
}
