using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Đề xuất thay đổi một nhóm trường hồ sơ bưu cục (người không có quyền sửa trực tiếp gửi, người
/// quản lý duyệt). PayloadJson giữ giá trị đề xuất; BaseVersionNo là phiên bản hồ sơ lúc gửi.
/// </summary>
public class AgencyChangeRequest : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public AgencyChangeRequestType Type { get; set; }
    public AgencyFieldGroup FieldGroup { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public AgencyChangeRequestStatus Status { get; set; }
    public int BaseVersionNo { get; set; }
    public int? AppliedVersionNo { get; set; }

    /// <summary>Route product the request is about, for route status requests.</summary>
    public int? RelatedRouteProductId { get; set; }

    public int RequestedBy { get; set; }
    public DateTimeOffset RequestedAt { get; set; }
    public string? RequestNote { get; set; }

    public int? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string? ReviewNote { get; set; }
    public string? RejectionReason { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
}
