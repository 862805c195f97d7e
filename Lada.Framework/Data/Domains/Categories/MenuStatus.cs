using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// State of a menu entry: Lock sets Block, UnLock sets Unlock, which is the active state.
/// </summary>
public enum MenuStatus
{
    [Description("Hoạt động")]
    Active = 1,
    [Description("Khóa")]
    Block = 2,

    Unlock = Active,
}
