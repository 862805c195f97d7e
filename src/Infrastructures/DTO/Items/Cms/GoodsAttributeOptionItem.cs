namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>A choice of a goods attribute, with its price or weight.</summary>
public class GoodsAttributeOptionItem
{
    public int Id { get; set; }
    public int AttributeId { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal? Price { get; set; }
    public decimal? Weight { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public int DisplayOrder { get; set; }
}
