using System.ComponentModel;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// Kind of one line of a fee quote (and of the OrderFeeLine saved from it).
/// </summary>
public enum FeeLineType
{
    [Description("Cước tuyến")] RouteFee = 1,
    [Description("Phụ phí khu vực")] Surcharge = 2,
    [Description("Phụ phí phường/xã")] SurchargeWard = 3,
    [Description("Phụ phí lấy hàng")] PickupSurcharge = 4,
    [Description("Phụ phí giao hàng")] DeliverySurcharge = 5,
    [Description("Phí thuộc tính hàng hóa")] GoodsAttributeFee = 6,
    [Description("Phí thu hộ")] CodFee = 7,
    [Description("Phí bảo hiểm")] InsuranceFee = 8,
    [Description("Giảm giá")] Discount = 9,
    [Description("Thuế GTGT")] Vat = 10,
}
