/*
 * One entry of CheckFeeModel.GoodsLines: a goods line's category, weight, chosen attributes and
 * optional name.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class CheckFeeGoodsLineModel
{
    public int? GoodsCategoryId { get; set; }
    public decimal Weight { get; set; }
    public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }
    public string? Name { get; set; }
}
