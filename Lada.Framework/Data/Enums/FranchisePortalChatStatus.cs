/*
 * Result of a franchise portal assistant call, where Ok is 0 and is the default.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalChatStatus
{
    [Description("Thành công")]
    Ok = 0,
    [Description("Lỗi")]
    Failed = 1,
    [Description("Bị chặn")]
    Blocked = 2,
    [Description("Vượt hạn mức")]
    RateLimited = 3
}
