namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// The detail behind one inflow line of the cash flow report (Fee or COD): its orders and their
/// total.
/// </summary>
public class CashFlowInflowDetailResult
{
    public string Category { get; set; }
    public decimal TotalAmount { get; set; }
    public List<CashFlowOrderDetailItem> Items { get; set; } = new();
}
