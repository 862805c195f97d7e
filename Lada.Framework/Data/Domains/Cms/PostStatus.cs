using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>Trạng thái một bài viết CMS: nháp, chờ duyệt/đăng, đã đăng hay bị từ chối.</summary>
public enum PostStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Chờ đăng")]
    PendingPublish = 1,
    [Description("Đã duyệt")]
    Approved = 2,
    [Description("Đã đăng")]
    Published = 3,
    [Description("Từ chối")]
    Rejected = 4,
}
