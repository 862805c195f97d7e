/*
 * Describes one icon choice. Value, key and label start empty, and Svg and FaClass are the only
 * nullable members.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>An icon the block editor offers.</summary>
public class BlockIconOptionItem
{
    public string Value { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Svg { get; set; }
    public string? FaClass { get; set; }
}
