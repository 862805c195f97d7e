/*
 * Two shapes for menu management. MenuModel holds the full editable state of a menu item.
 * MenuStatusModel identifies one item by Id together with the user changing it.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

public class MenuModel : BaseModel<int>
{
    public string Label { get; set; }
    public string Url { get; set; } = "";
    public string IconClass { get; set; } = "";
    public string AllowRoles { get; set; } = "";
    public MenuType Kind { get; set; }
    public int ParentId { get; set; }
    public MenuStatus Status { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// New items target the back office unless the caller picks another AppType.
    /// </summary>
    public AppType AppType { get; set; } = AppType.BACK_OFFICE;
    public int UpdatedBy { get; set; }
    public int MenuLevel { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

public class MenuStatusModel
{
    public int UpdatedBy { get; set; }
    public int Id { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}
