namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

/// <summary>A choice of a goods attribute as edited; Id 0 = new.</summary>
public class GoodsAttributeOptionModel
{
    public int Id { get; set; }
    public string Label { get; set; }
    public decimal? Price { get; set; }
    public decimal? Weight { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public int DisplayOrder { get; set; }
}
