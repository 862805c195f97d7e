namespace Lada.Framework.DTO.Models;

/// <summary>
/// A fee lookup between two wards for a chargeable weight in grams.
/// </summary>
public class FeeByWardModel
{
    public int CustomerId { get; set; }
    public int SourceWardId { get; set; }
    public int DestWardId { get; set; }
    public decimal Weight { get; set; }
    public int? GoodsCategoryId { get; set; }
    public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }
}
