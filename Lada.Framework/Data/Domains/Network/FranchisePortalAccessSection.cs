using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Mục cổng đã mở khoá cho một mã truy cập.</summary>
public class FranchisePortalAccessSection : BaseEntityWithKey<int>
{
    public int AccessCodeId { get; set; }
    public int SectionId { get; set; }
    public DateTimeOffset UnlockedAt { get; set; }
    public int UnlockedBy { get; set; }
    public string? UnlockedByUserName { get; set; }
}
