using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// The detail behind one inflow line of the cash flow report.
/// </summary>
public class CashFlowInflowDetailResult
{
    public string Category { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
    public decimal TotalAmount { get; set; }
    public List<CashFlowInflowDetailItem> Details { get; set; } = new();
    public List<CashFlowOrderDetailItem> Items { get; set; } = new();
    public SmartTableResult<CashFlowOrderDetailItem> PagedItems { get; set; }
    public List<CashFlowClosingBalanceItem> ClosingBalances { get; set; } = new();
}
