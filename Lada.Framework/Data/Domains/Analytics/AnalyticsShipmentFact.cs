/*
 * Holds one order as a wide, flat analytics row with no audit fields. It stores the order's dates
 * and status flags, its agencies, the sender and receiver places, its weights, each fee part
 * excluding VAT as a whole long, and the VAT rate.
 */
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một dòng fact vận đơn cho phân tích (một đơn một dòng, khoá OrderId); mã người và khách đã băm.</summary>
public class AnalyticsShipmentFact
{
    public int OrderId { get; set; }
    public DateOnly CreatedDate { get; set; }
    public DateOnly? PickupDate { get; set; }
    public DateOnly? DeliveryDate { get; set; }
    public OrderStatus Status { get; set; }
    public bool IsDelivered { get; set; }
    public bool IsReturned { get; set; }
    public bool IsCancelled { get; set; }
    public int? SaleAgencyId { get; set; }
    public string? SaleUserCode { get; set; }
    public string? CustomerCode { get; set; }
    public string? PickupUserCode { get; set; }
    public string? DeliveryUserCode { get; set; }
    public string? CustomerType { get; set; }
    public string? SalesChannel { get; set; }
    public int SourceAgencyId { get; set; }
    public byte SourceAgencyBasis { get; set; }
    public int DestAgencyId { get; set; }
    public byte DestAgencyBasis { get; set; }
    public string? SenderProvinceCode { get; set; }
    public string? SenderWardCode { get; set; }
    /// <summary>
    /// SenderLevelType and ReceiverLevelType are raw ints here, unlike the LocationLevelType enum
    /// used on AnalyticsDimLocation.
    /// </summary>
    public int SenderLevelType { get; set; }
    /// <summary>
    /// SenderIsRemote, ReceiverIsRemote and IsIntraProvince are nullable, so an unknown value stays
    /// distinct from false.
    /// </summary>
    public bool? SenderIsRemote { get; set; }
    public string? ReceiverProvinceCode { get; set; }
    public string? ReceiverWardCode { get; set; }
    public int ReceiverLevelType { get; set; }
    public bool? ReceiverIsRemote { get; set; }
    public bool? IsIntraProvince { get; set; }
    public int PackageCount { get; set; }
    public decimal ActualWeightKg { get; set; }
    public decimal ChargeWeightKg { get; set; }
    public bool IsMultiGoods { get; set; }
    public int? GoodsCategoryId { get; set; }
    /// <summary>
    /// Each fee part is a whole long excluding VAT. Only RemoteSurchargeExVat is nullable, so a
    /// missing surcharge stays distinct from a surcharge of 0.
    /// </summary>
    public long RouteFeeExVat { get; set; }
    public long GoodsAttributeFeeExVat { get; set; }
    public long PickupSubFeeExVat { get; set; }
    public long DeliverySubFeeExVat { get; set; }
    public long CodFeeExVat { get; set; }
    public long InsuranceFeeExVat { get; set; }
    public long ReturnFeeExVat { get; set; }
    public long? RemoteSurchargeExVat { get; set; }
    public long DiscountExVat { get; set; }
    /// <summary>
    /// ActualFreightExVat and ListFreightExVat are stored apart from the fee parts and from
    /// DiscountExVat; this row does not compute any one of them from the others.
    /// </summary>
    public long ActualFreightExVat { get; set; }
    public long ListFreightExVat { get; set; }
    public long CodAmount { get; set; }
    public string? DiscountBand { get; set; }
    public bool HasFeeLines { get; set; }
    public bool VatFromOrder { get; set; }
    public decimal VatRate { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
}
