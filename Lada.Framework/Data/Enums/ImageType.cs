/*
 * Upload purposes for images and files, numbered 0 to 27 without gaps.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// What an uploaded image is for; it chooses the folder and the size it is stored at.
/// </summary>
public enum ImageType
{
    /// <summary>
    /// Origin is 0 and is therefore the default when no type is given.
    /// </summary>
    [Description("Ảnh gốc")]
    Origin = 0,
    [Description("Chung")]
    General = 1,
    [Description("Media")]
    Media = 2,
    [Description("Ảnh thu nhỏ")]
    MediaThumbnail = 3,
    [Description("Ảnh đại diện, logo")]
    AvatarOrLogo = 4,
    /// <summary>
    /// AGENCY is upper case, unlike its neighbours; the name is kept as it stands.
    /// </summary>
    [Description("Đại lý")]
    AGENCY = 5,
    [Description("Ảnh đơn hàng")]
    OrderPicture = 6,
    [Description("Ảnh bìa bài viết")]
    PostThumb = 7,
    [Description("Ảnh nội dung bài viết")]
    PostContent = 8,
    [Description("Ảnh bìa sản phẩm")]
    ProductThumb = 9,
    [Description("Ảnh nội dung sản phẩm")]
    ProductContent = 10,
    [Description("Ảnh nội dung chủ đề")]
    TopicContent = 11,
    [Description("Ảnh bìa tin tuyển dụng")]
    JobPostThumb = 12,
    [Description("Ảnh nội dung tin tuyển dụng")]
    JobPostContent = 13,
    [Description("Ảnh tin nội bộ")]
    InternalNewsContent = 14,
    [Description("Ảnh bài học")]
    LessonContent = 15,
    [Description("Ảnh báo lỗi")]
    ErrorReport = 16,
    [Description("Ảnh mặt bằng")]
    Premise = 17,
    [Description("Ảnh chấm công")]
    AttendanceImage = 18,
    [Description("Ảnh xe tải")]
    Truck = 19,
    /// <summary>
    /// TruckActivity and TruckActivityImage are separate values, 20 and 21, that share one
    /// Description, so display text alone cannot tell them apart.
    /// </summary>
    [Description("Ảnh nhận, trả xe")]
    TruckActivity = 20,
    [Description("Ảnh nhận, trả xe")]
    TruckActivityImage = 21,
    [Description("Ảnh đổ dầu")]
    FuelRefill = 22,
    [Description("Ảnh phiếu đối soát khách hàng")]
    CustomerReconciliationSlip = 23,
    [Description("Ảnh chứng từ thanh toán")]
    PaymentSlip = 24,
    [Description("Ảnh chứng từ nộp ký quỹ")]
    DepositProof = 25,
    /// <summary>
    /// ConversationAttachment, 26, covers chat attachments, which need not be images.
    /// </summary>
    [Description("Tệp đính kèm hội thoại")]
    ConversationAttachment = 26,
    [Description("Ảnh mục cổng nhượng quyền")]
    FranchisePortalSectionPicture = 27
}
