using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// The income and expense report: a row per category with its amount per day.
/// </summary>
public class IncomeExpenseReportResult : BaseResult
{
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    public List<string> DateColumns { get; set; } = new();
    public List<IncomeExpenseReportRowItem> Rows { get; set; } = new();
    public decimal TotalIncome { get; set; }
    public decimal TotalExpense { get; set; }
    public decimal NetAmount { get; set; }
}
