using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// The fees of an order computed from a quote, split between the payers by PayFeeType.
/// </summary>
public class OrderFeeCalculationResult : BaseResult
{
    /// <summary>Cước tuyến plus the area surcharges.</summary>
    public decimal BaseFee { get; set; }
    public decimal GoodsAttributeFee { get; set; }
    public decimal CodFee { get; set; }
    public decimal VatFee { get; set; }
    public decimal TotalFeeBeforeVat { get; set; }
    public decimal TotalFeeAfterVat { get; set; }
    public decimal SourceFee { get; set; }
    public decimal DestFee { get; set; }
    public decimal TransferFee { get; set; }
    public decimal DeductCodFee { get; set; }
    public List<FeeQuoteLine> Lines { get; set; } = new();
}
