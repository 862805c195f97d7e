using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// An entry of an application's menu tree. AllowRoles holds the role names that may see it,
/// comma-separated with a leading and trailing comma (",Admin,Sale,").
/// </summary>
public class Menu : BaseEntityWithKey<int>
{
    public string Label { get; set; } = "";
    public string? Url { get; set; }
    public string? IconClass { get; set; }
    public string? AllowRoles { get; set; }
    public MenuType Kind { get; set; }
    public int ParentId { get; set; }
    public int MenuLevel { get; set; }
    public MenuStatus Status { get; set; }
    public int DisplayOrder { get; set; }
    public AppType AppType { get; set; }
}
