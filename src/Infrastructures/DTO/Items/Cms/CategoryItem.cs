/*
 * Holds one CMS category for listing, with its parent, display order and content type.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>A CMS category, as listed.</summary>
public class CategoryItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    /// <summary>
    /// ParentId is a non-nullable int and ParentName starts empty; ContentCategoryCode is the only
    /// string left nullable.
    /// </summary>
    public int ParentId { get; set; }
    public string ParentName { get; set; } = string.Empty;
    public bool IsFeatured { get; set; }
    public ContentType ContentType { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string? ContentCategoryCode { get; set; }
    public string Slug { get; set; } = string.Empty;
}
