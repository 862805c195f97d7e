namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// An order whose money a driver still holds (a row of sp_GetCashierOrders).
/// </summary>
public class CashierBalanceOrderItem
{
    public int Id { get; set; }
    public string Code { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public decimal CodAmount { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
    public int CodStage { get; set; }
    public int SourceFeeStage { get; set; }
    public int DestFeeStage { get; set; }
}
