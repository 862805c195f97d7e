using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model copy bảng giá từ khách sang khách
/// </summary>
public class CopyPriceListModel : BaseModel<int>
{
    /// <summary>
    /// ID khách nguồn (copy từ)
    /// </summary>
    public int SourceCustomerId { get; set; }

    /// <summary>
    /// ID loại hàng nguồn (null nếu copy bảng giá gốc)
    /// </summary>
    public int? SourceGoodsCategoryId { get; set; }

    /// <summary>
    /// ID khách đích (copy đến)
    /// </summary>
    public int TargetCustomerId { get; set; }

    /// <summary>
    /// ID loại hàng đích (null nếu copy thành bảng giá gốc)
    /// </summary>
    public int? TargetGoodsCategoryId { get; set; }

    /// <summary>
    /// Loại giá cần copy (pickup/delivery/transfer)
    /// </summary>
    public PriceType PriceType { get; set; }

    /// <summary>
    /// Ghi đè bảng giá đã tồn tại
    /// </summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// % điều chỉnh giá khi copy (nếu có)
    /// </summary>
    public decimal? AdjustPercent { get; set; }
}
