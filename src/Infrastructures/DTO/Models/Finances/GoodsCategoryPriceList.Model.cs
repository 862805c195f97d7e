using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model bảng giá theo lô hàng × tuyến (v4 - mode, multi-route per PriceList)
/// </summary>
public class GoodsCategoryPriceListModel : BaseModel<int>
{
    /// <summary>
    /// A new model targets pickup prices unless PriceType is set.
    /// </summary>
    public int GoodsCategoryId { get; set; }
    public int CustomerId { get; set; }
    public PriceType PriceType { get; set; } = PriceType.Pickup;
    public List<GoodsCategoryPriceCellModel> Cells { get; set; } = [];
}

/// <summary>
/// Cell-level row for save/hydrate. Xoa=true → service delete row thay vì upsert.
/// </summary>
public class GoodsCategoryPriceCellModel
{
    /// <summary>
    /// Each cell is placed by RouteId, OptionId and StepWeight.
    /// </summary>
    public int Id { get; set; }
    public int RouteId { get; set; }
    public int OptionId { get; set; }
    public decimal Value { get; set; }
    public int StepWeight { get; set; }
    public bool Xoa { get; set; }
}
