using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Ảnh của một lần nhận, trả xe hay đổ dầu.
/// </summary>
public class TruckActivityMedia : BaseEntityWithKey<int>
{
    public int TruckActivityId { get; set; }
    public Guid MediaId { get; set; }
    public TruckActivityMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
    public virtual TruckActivity? TruckActivity { get; set; }
    public virtual Media? Media { get; set; }
}
