using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A photo taken at a fuel card handover.
/// </summary>
public class FuelCardHandoverMedia : BaseEntityWithKey<int>
{
    public int FuelCardHandoverId { get; set; }
    public Guid MediaId { get; set; }
    public FuelCardHandoverMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
}
