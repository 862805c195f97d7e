namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// The cash flow report: inflow and outflow lines with their totals per period (day or week).
/// </summary>
public class CashFlowReportResult
{
    public List<string> PeriodColumns { get; set; } = new();
    public List<CashFlowLineItem> Inflows { get; set; } = new();
    public List<CashFlowLineItem> Outflows { get; set; } = new();
    public Dictionary<string, decimal> TotalInflowByPeriod { get; set; } = new();
    public Dictionary<string, decimal> TotalOutflowByPeriod { get; set; } = new();
    public Dictionary<string, decimal> NetCashFlowByPeriod { get; set; } = new();
    public decimal GrandTotalInflow { get; set; }
    public decimal GrandTotalOutflow { get; set; }
    public decimal GrandNetCashFlow { get; set; }
}
