namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// One line of the cash flow report: its amount per period column and its share of the total.
/// </summary>
public class CashFlowLineItem
{
    public string Category { get; set; }
    public string Label { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal Percentage { get; set; }
    public Dictionary<string, decimal> AmountByPeriod { get; set; } = new();
}
