/*
 * Holds two shapes of income and expense report data. TransactionReportRow is one aggregate per
 * date and category. IncomeExpenseReportRowItem is a category row that spreads its amounts across
 * dates. Both carry ParentId and Level to place rows in a category tree.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

public class IncomeExpenseReportRowItem
{
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string RowType { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Total is stored separately; nothing here sums these values into it.
    /// </summary>
    public Dictionary<string, decimal> DailyAmounts { get; set; } = new(); // Key: date string, Value: amount
    public decimal Total { get; set; }
}

public class TransactionReportRow
{
    public DateTime ReportDate { get; set; }
    public int TransactionType { get; set; }
    public string TransactionDirection { get; set; } = string.Empty;
    public int? CostCategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    public int Level { get; set; }
    public int DisplayOrder { get; set; }
    public decimal Amount { get; set; }
    public int TransactionCount { get; set; }
}
