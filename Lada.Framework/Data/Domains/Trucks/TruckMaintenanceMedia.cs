using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Tệp đính kèm (hoá đơn, chứng từ) của lần bảo dưỡng.
/// </summary>
public class TruckMaintenanceMedia : BaseEntityWithKey<int>
{
    public int TruckMaintenanceId { get; set; }
    public Guid MediaId { get; set; }
    public TruckMaintenanceMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
    public virtual TruckMaintenance? TruckMaintenance { get; set; }
    public virtual Media? Media { get; set; }
}
