using Lada.Framework.DTO;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// What a fee quote is computed from. Weight is the chargeable weight in grams. GoodsLines, when
/// given, are priced one by one (each with its own goods category) and summed.
/// </summary>
public class OrderFeeCalculationRequest
{
    public int CustomerId { get; set; }
    public int SourceWardId { get; set; }
    public int DestWardId { get; set; }
    public decimal Weight { get; set; }
    public decimal CollectAmount { get; set; }
    public PayFeeType PayFeeType { get; set; }
    public decimal PickupSubFee { get; set; }
    public decimal DeliverySubFee { get; set; }
    public decimal InsuranceFee { get; set; }
    public decimal Discount { get; set; }
    /// <summary>The sender's share when both ends pay.</summary>
    public decimal SourceFee { get; set; }
    public string? ApiKey { get; set; }
    public int? GoodsCategoryId { get; set; }
    public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }
    public List<GoodsLineModel>? GoodsLines { get; set; }
    /// <summary>true = add the remote-area surcharge (Location.Surcharge) of both wards.</summary>
    public bool ResolveAreaSurcharge { get; set; }
}
