namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>A block type the editor may add: enum value, name and label.</summary>
public class BlockTypeOptionItem
{
    public int Value { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
