using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Quyền của scope HIỆN TẠI trên một bưu cục — trả cho FE dựng nút &amp; lọc nguồn combobox.
/// Mọi mục chỉ là RÚT GỌN giao diện; handler vẫn khoá thật bằng policy/scope/vòng đời.
/// </summary>
public sealed class AgencyProfilePermissions
{
    /// <summary>Nhóm được sửa — nguồn lọc của combobox: chỉ load theo nhóm được sửa.</summary>
    public List<AgencyFieldGroup> CanEditGroups { get; set; } = [];

    /// <summary>Đích đổi trạng thái được PHÉP BẤM (role + bảng chuyển).</summary>
    public List<AgencyPublishStatus> CanSetStatus { get; set; } = [];

    /// <summary>Nhóm được ĐỀ XUẤT.</summary>
    public List<AgencyFieldGroup> CanProposeGroups { get; set; } = [];

    /// <summary>
    /// Every flag defaults to false, which is what a None scope returns.
    /// </summary>
    public bool CanReopen { get; set; }
    public bool CanChangeSlug { get; set; }
    public bool CanUploadMedia { get; set; }
    public bool CanSelfApproveUpload { get; set; }
    public bool CanReorderGallery { get; set; }
    public bool CanApproveMedia { get; set; }
    /// <summary>
    /// Same rule as the nav flag: network-wide scope with the ChangeRequestReview role.
    /// </summary>
    public bool CanReviewChangeRequest { get; set; }
    public bool CanViewVersions { get; set; }
    public bool CanRestore { get; set; }
}
