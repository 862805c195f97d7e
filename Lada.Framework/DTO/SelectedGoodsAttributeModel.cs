namespace Lada.Framework.DTO;

/// <summary>
/// One goods attribute chosen on an order or a fee check: a single option (OptionId), several
/// options (OptionIds), or a typed value.
/// </summary>
public class SelectedGoodsAttributeModel
{
    public int AttributeId { get; set; }
    public int? OptionId { get; set; }
    public List<int>? OptionIds { get; set; }
    public string? ValueText { get; set; }
    public decimal? ValueNumber { get; set; }
}
