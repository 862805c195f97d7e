namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// An order of a driver transfer slip, with its sender and recipient.
/// </summary>
public class DriverTransferSlipOrderItem
{
    public int OrderId { get; set; }
    public string OrderCode { get; set; }
    public decimal CodAmount { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
    public string SenderName { get; set; }
    public string SenderPhone { get; set; }
    public string SenderAddress { get; set; }
    public string RecipientName { get; set; }
    public string RecipientPhone { get; set; }
    public string RecipientAddress { get; set; }
}
