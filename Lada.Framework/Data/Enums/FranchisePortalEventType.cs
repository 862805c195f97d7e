/*
 * Visitor events tracked on the franchise portal, numbered 0 to 7.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalEventType
{
    /// <summary>
    /// Login is 0, so an unset event type reads as Login.
    /// </summary>
    [Description("Đăng nhập")]
    Login = 0,
    [Description("Mở mục")]
    SectionOpen = 1,
    [Description("Đóng mục")]
    SectionClose = 2,
    [Description("Xem tệp")]
    FileView = 3,
    [Description("Tải tệp")]
    FileDownload = 4,
    [Description("Nghe thuyết minh")]
    NarrationPlay = 5,
    [Description("Hỏi trợ lý")]
    AssistantQuestion = 6,
    [Description("Xem bảng giá")]
    PriceView = 7
}
