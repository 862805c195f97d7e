using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Request kiểm tra phí vận chuyển (multi-goods)
/// </summary>
public class CheckFeeModel
{
    /// <summary>
    /// ID phường/xã gửi
    /// </summary>
    public int SourceWardId { get; set; }

    /// <summary>
    /// ID phường/xã nhận
    /// </summary>
    public int DestWardId { get; set; }

    /// <summary>
    /// Khoảng cách (km)
    /// </summary>
    public int Distance { get; set; }

    /// <summary>
    /// Khối lượng tổng (wire compat — FE cũ). Nếu GoodsLines non-empty thì bỏ qua field này.
    /// </summary>
    public decimal Weight { get; set; }

    /// <summary>
    /// ID khách hàng
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// ID loại hàng hoá (wire compat — GoodsLines[0].GoodsCategoryId nếu GoodsLines non-empty)
    /// </summary>
    public int? GoodsCategoryId { get; set; }

    /// <summary>
    /// Thuộc tính hàng hoá (wire compat — GoodsLines[0].GoodsAttributes nếu GoodsLines non-empty)
    /// </summary>
    public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }

    /// <summary>
    /// Danh sách dòng hàng — nếu non-empty thì ưu tiên dùng, fallback wire cũ về GoodsLines[0]
    /// </summary>
    public List<CheckFeeGoodsLineModel>? GoodsLines { get; set; }
}
