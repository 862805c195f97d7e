using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Một lần nhận xe, trả xe hay đổ dầu.
/// </summary>
public class TruckActivity : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public int UserId { get; set; }
    public int AgencyId { get; set; }
    public string? Note { get; set; }
    public ActionType ActionType { get; set; }
    public int? CurrentOdo { get; set; }
    public virtual Truck? Truck { get; set; }
}
