/*
 * Entity linking one fuel refill to one stored Media row. MediaType reuses TruckActivityMediaType,
 * and DisplayOrder sorts a refill's several photos.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// A photo of a refuelling (receipt, pump, odometer).
/// </summary>
public class FuelRefillMedia : BaseEntityWithKey<int>
{
    public int FuelRefillId { get; set; }
    public FuelRefill FuelRefill { get; set; }
    public Guid MediaId { get; set; }
    public TruckActivityMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
    public Media Media { get; set; }
}
