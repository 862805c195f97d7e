namespace Lada.Framework.DTO;

/// <summary>
/// One line of goods priced on its own: category, weight in grams, chosen attributes and a name.
/// </summary>
public class GoodsLineModel
{
    public int? GoodsCategoryId { get; set; }
    public decimal Weight { get; set; }
    public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }
    public string Name { get; set; } = string.Empty;
}
