/*
 * Flat tag row for lists; CreatedTime and CreatedByUserName are plain strings that default to
 * empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>A tag, as listed.</summary>
public class TagItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string CreatedTime { get; set; } = string.Empty;
    public string CreatedByUserName { get; set; } = string.Empty;
}
