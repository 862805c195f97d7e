using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Ảnh chụp hồ sơ bưu cục ở một phiên bản, để xem lại và khôi phục.</summary>
public class AgencyProfileVersion : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public int VersionNo { get; set; }
    public string SnapshotJson { get; set; } = string.Empty;
    public string? ChangedBy { get; set; }
    public string? ChangeNote { get; set; }
}
