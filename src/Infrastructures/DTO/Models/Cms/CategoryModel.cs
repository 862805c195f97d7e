/*
 * Editable fields of a content category, including its parent, URL record link, featured flag and
 * content type.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class CategoryModel : Lada.Framework.DTO.BaseModel<int>
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// The type is uint, so a negative display order cannot be represented.
    /// </summary>
    public uint DisplayOrder { get; set; }
    public int ParentId { get; set; }
    public int UrlRecordId { get; set; }
    public bool IsFeatured { get; set; }
    public ContentType ContentType { get; set; }
    public string Icon { get; set; }
    public string? ContentCategoryCode { get; set; }
}
