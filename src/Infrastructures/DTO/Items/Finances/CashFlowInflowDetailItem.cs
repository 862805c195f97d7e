namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// One document (order fee, income ...) behind an inflow line of the cash flow report.
/// </summary>
public class CashFlowInflowDetailItem
{
    public int RowNum { get; set; }
    public DateTimeOffset? Date { get; set; }
    public string Code { get; set; }
    public string ObjectCode { get; set; }
    public string ObjectName { get; set; }
    public decimal Amount { get; set; }
    public CashFlowInflowType Type { get; set; }
    public string? AttachmentUrl { get; set; }
}
