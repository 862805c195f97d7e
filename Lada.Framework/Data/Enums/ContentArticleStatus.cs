using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Trạng thái một bài viết trong kho nội dung. Draft..Posted là luồng chính (ContentArticleTransitions); các tên còn lại là của những đoạn mã cũ hơn vẫn dùng — tên nào cùng một trạng thái thì cùng một giá trị (Approved = Posted: bài đã duyệt, chờ xuất bản; Revising = ReadyToPost: bài rút lại duyệt về hàng chờ duyệt; DRAFT = Draft: bài mới tạo).</summary>
public enum ContentArticleStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đang rà soát")]
    Reviewing = 1,
    [Description("Đang chấm điểm")]
    Scoring = 2,
    [Description("Cần duyệt")]
    NeedsApproval = 3,
    [Description("Chờ duyệt")]
    PendingApproval = 4,
    [Description("Đồng ý đăng")]
    AgreedToPost = 5,
    [Description("Sẵn sàng đăng")]
    ReadyToPost = 6,
    [Description("Đã duyệt")]
    Posted = 7,
    [Description("Từ chối")]
    Rejected = 8,
    [Description("Nháp")]
    DRAFT = Draft,
    [Description("Chờ xử lý")]
    Pending = 10,
    [Description("Đã duyệt")]
    Approved = Posted,
    [Description("Đã xuất bản")]
    Published = 12,
    [Description("Trả lại")]
    Returned = 13,
    [Description("Sẵn sàng đăng")]
    Revising = ReadyToPost,
    [Description("Đã rút")]
    Withdrawn = 15,
    [Description("Cần số liệu")]
    NeedsData = 16,
    [Description("Tạm giữ")]
    OnHold = 17,
    [Description("Lưu trữ")]
    Archived = 18,
    [Description("Đã huỷ")]
    Cancelled = 19,
}
