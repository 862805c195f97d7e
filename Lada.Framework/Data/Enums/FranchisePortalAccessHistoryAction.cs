/*
 * Actions logged in the history of a franchise portal access code.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalAccessHistoryAction
{
    /// <summary>
    /// Create is 0, so a default value reads as Create.
    /// </summary>
    [Description("Tạo mã")]
    Create = 0,
    [Description("Gia hạn")]
    Extend = 1,
    [Description("Mở khoá mục")]
    UnlockSections = 2,
    [Description("Khoá mục")]
    LockSections = 3,
    [Description("Thu hồi")]
    Revoke = 4,
    [Description("Đổi phạm vi bảng giá")]
    Scoped = 5
}
