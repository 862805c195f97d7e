using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Một người của bưu cục hiện trên trang (tên, chức danh, ảnh).</summary>
public class AgencyStaffDisplay : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string RoleTitle { get; set; } = string.Empty;
    public int? PhotoMediaId { get; set; }
    public bool ShowOnWeb { get; set; }
    public int SortOrder { get; set; }
}
