using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;

/// <summary>
/// Create or edit request for an internal news post.
/// </summary>
public class InternalNewsPostModel
{
    /// <summary>0 = tạo mới; >0 = sửa.</summary>
    public int Id { get; set; }

    /// <summary>Quy tắc: MaxLength 256, không rỗng.</summary>
    [Required(ErrorMessage = "Chưa nhập tiêu đề")]
    [MaxLength(256, ErrorMessage = "Tiêu đề tối đa 256 ký tự")]
    public string Title { get; set; } = string.Empty;

    /// <summary>Phân loại bài viết.</summary>
    public InternalNewsKind Kind { get; set; } = InternalNewsKind.Notice;

    /// <summary>MaxLength 512.</summary>
    [MaxLength(512, ErrorMessage = "Tóm tắt tối đa 512 ký tự")]
    public string? Summary { get; set; }

    /// <summary>
    /// Cover image URL limited to 1024 characters.
    /// </summary>
    [MaxLength(1024)]
    public string? CoverImageUrl { get; set; }

    /// <summary>
    /// Pinning and importance are independent flags.
    /// </summary>
    public bool IsImportant { get; set; }
    public bool IsPinned { get; set; }
    /// <summary>null = ghim đến khi gỡ; có giá trị = ghim hết hạn tự nhả.</summary>
    public DateTimeOffset? PinnedUntil { get; set; }

    /// <summary>
    /// Visibility window and expiry are all optional.
    /// </summary>
    public DateTimeOffset? EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>Yêu cầu người nhận xác nhận đã đọc.</summary>
    public bool RequireAcknowledgement { get; set; }

    /// <summary>
    /// Recipients; null lets the scope decide alone.
    /// </summary>
    public List<InternalNewsAudienceModel>? Audiences { get; set; }

    /// <summary>Null = tự suy từ Audiences.</summary>
    public InternalNewsAudienceScope? AudienceScope { get; set; }

    /// <summary>
    /// Notifies recipients on publish unless turned off.
    /// </summary>
    public bool NotifyOnPublish { get; set; } = true;
}

/// <summary>Một đối tượng nhận tin trong Audiences.</summary>
public class InternalNewsAudienceModel
{
    /// <summary>
    /// Audience entry; TargetId may be null for kinds that need no target, IncludeChildren widens
    /// to child units.
    /// </summary>
    public InternalNewsAudienceKind Kind { get; set; }
    public int? TargetId { get; set; }
    public bool IncludeChildren { get; set; }
}

/// <summary>
/// Content blocks of a post; empty list by default.
/// </summary>
public class InternalNewsBlocksModel
{
    public List<ProductBlockModel> Blocks { get; set; } = new();
}

public class InternalNewsPublishModel
{
    /// <summary>null = đăng ngay.</summary>
    public DateTimeOffset? PublishAt { get; set; }

    /// <summary>
    /// Sends the notification again on a repeat publish.
    /// </summary>
    public bool NotifyAgain { get; set; }

    /// <summary>Phiên bản nháp client đang thấy.</summary>
    public string? ExpectedDraftVersion { get; set; }
}

/// <summary>Xem trước danh sách người nhận theo Audiences.</summary>
public class InternalNewsAudiencePreviewModel
{
    /// <summary>
    /// Null lets the scope be derived from Audiences, as for posts.
    /// </summary>
    public InternalNewsAudienceScope? AudienceScope { get; set; }

    public List<InternalNewsAudienceModel> Audiences { get; set; } = new();
}
