using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Kind of a menu entry: a group heading or a page link.
/// </summary>
public enum MenuType
{
    [Description("Nhóm menu")]
    Group = 1,
    [Description("Trang")]
    Page = 2,
}
