namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// How an order's total fee is split: collected at the sender (SourceFee), at the receiver
/// (DestFee), by transfer (TransferFee) or taken out of the COD (DeductCodFee).
/// </summary>
public class FeeAllocation
{
    public decimal SourceFee { get; set; }
    public decimal DestFee { get; set; }
    public decimal TransferFee { get; set; }
    public decimal DeductCodFee { get; set; }
}
