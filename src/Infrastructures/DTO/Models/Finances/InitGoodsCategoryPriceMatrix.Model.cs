using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Body cho endpoint POST /GoodsCategoryPriceList/Init (v3).
/// Khởi tạo ma trận bậc × tuyến × ExtraOption của 1 Goods. Idempotent —
/// upsert theo marker (RouteId, Weight, OptionId). Base value apply tất cả cells;
/// ExtraOptionIds optional — mỗi option có factor riêng, tuyến = base × extra.
/// </summary>
public class InitGoodsCategoryPriceMatrixModel : BaseModel<int>
{
    public int GoodsCategoryId { get; set; }

    public int CustomerId { get; set; }

    /// <summary>
    /// Giá base — apply cho cells với OptionId = null và cells có OptionId với factor = 1.
    /// </summary>
    public decimal BaseValue { get; set; }

    /// <summary>
    /// Danh sách (OptionId + Factor) — mỗi option tạo thêm cells với value =
    /// round(BaseValue × Factor / 1000) × 1000. FE tự compute + user sửa manual.
    /// </summary>
    public List<PriceMatrixOptionFactorModel> OptionFactors { get; set; } = [];

    /// <summary>
    /// Các RouteId sẽ populate — user có thể chỉ chọn subset (5 tuyến phổ biến).
    /// </summary>
    public List<int> RouteIds { get; set; } = [];
}

/// <summary>
/// Option + factor tương ứng trong body InitGoodsCategoryPriceMatrix.
/// Value của cells cho option này = round(BaseValue × Factor / 1000) × 1000.
/// </summary>
public class PriceMatrixOptionFactorModel
{
    public int OptionId { get; set; }

    /// <summary>
    /// Defaults to 1, so an option sent without a factor gets the base value. For example, base
    /// 150000 with factor 1.3 gives 195000.
    /// </summary>
    public decimal Factor { get; set; } = 1m;
}
