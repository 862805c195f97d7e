/*
 * Holds a cost report laid out as category rows by date columns. Rows nest through Children, and
 * each row's amounts sit in DailyTotals keyed by the strings listed in DateColumns. Every
 * collection starts empty, so none of them is null by default.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class CostControlRowItem
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Dictionary order is not guaranteed, so column order should come from DateColumns, using its
    /// strings as keys here.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, decimal> DailyTotals { get; set; } = new();
    public decimal TotalSum { get; set; }
    public decimal AveragePerDay { get; set; }
    public decimal Percentage { get; set; }
    public string RowNumber { get; set; } = string.Empty;
    /// <summary>
    /// Child rows have the same shape, which allows nesting to any depth. ParentId is null for
    /// top-level rows.
    /// </summary>
    public System.Collections.Generic.List<CostControlRowItem> Children { get; set; } = new();
    public int? ParentId { get; set; }
}

public class CostControlReportResult
{
    public System.Collections.Generic.List<string> DateColumns { get; set; } = new();
    public System.Collections.Generic.List<CostControlRowItem> Rows { get; set; } = new();
    public System.Collections.Generic.Dictionary<string, decimal> GrandDailyTotals { get; set; } = new();
    /// <summary>
    /// The grand totals are stored values. Nothing here sums them from Rows.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal GrandAveragePerDay { get; set; }
}
