/*
 * Generation state of a portal section's narration audio.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalNarrationStatus
{
    [Description("Chưa tạo")]
    NotGenerated = 0,
    [Description("Đang tạo")]
    Generating = 1,
    [Description("Đã tạo")]
    Ready = 2,
    [Description("Lỗi")]
    Failed = 3,
    /// <summary>
    /// Outdated marks narration whose source content changed after it was generated.
    /// </summary>
    [Description("Nội dung đã đổi")]
    Outdated = 4
}
