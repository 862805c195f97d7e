namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A column of the goods category price matrix: one attribute option.
/// </summary>
public class PriceMatrixColumnItem
{
    public int OptionId { get; set; }
    public string Label { get; set; }
    public int DisplayOrder { get; set; }
}
