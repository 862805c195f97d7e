/*
 * Review states of an article image, where Ready is 0 and is the default.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Trạng thái duyệt một ảnh của bài.</summary>
public enum ContentImageStatus
{
    [Description("Chờ duyệt")]
    Ready = 0,
    [Description("Đã nhận")]
    Accepted = 1,
    [Description("Đã duyệt")]
    Approved = 2,
    /// <summary>
    /// DaDuyet is an alias of Approved, 2. Rejected is 4, and no member has 3.
    /// </summary>
    [Description("Đã duyệt")]
    DaDuyet = Approved,
    [Description("Từ chối")]
    Rejected = 4,
}
