using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Đường dẫn cũ của trang bưu cục, để chuyển hướng và không cấp lại cho bưu cục khác.</summary>
public class AgencySlugHistory : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public string OldSlug { get; set; } = string.Empty;
    public DateTimeOffset ChangedAt { get; set; }
}
