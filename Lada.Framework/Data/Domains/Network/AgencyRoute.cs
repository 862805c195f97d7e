using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Tuyến (sản phẩm CMS) bưu cục phục vụ, hiện trên trang bưu cục.</summary>
public class AgencyRoute : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public int ProductId { get; set; }
    public AgencyRouteRole Role { get; set; }
    public string? ScheduleNote { get; set; }
    public int SortOrder { get; set; }
}
