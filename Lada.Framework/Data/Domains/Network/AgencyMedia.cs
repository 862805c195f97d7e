using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Ảnh của trang bưu cục. Chỉ ảnh đã duyệt mới hiện công khai.</summary>
public class AgencyMedia : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public AgencyMediaRole Role { get; set; }

    /// <summary>Path of the stored file under the media root.</summary>
    public string SystemPath { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int SortOrder { get; set; }
    public bool IsRealPhoto { get; set; }
    public bool IsApproved { get; set; }
    public int UploadedBy { get; set; }
}
