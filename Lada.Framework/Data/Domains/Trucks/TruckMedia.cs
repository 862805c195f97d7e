/*
 * Entity joining one truck to one stored Media item. TruckMediaType says which side or document it
 * shows, and DisplayOrder sorts the truck's photos.
 */
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Ảnh của xe tải, nối tới Media.
/// </summary>
public class TruckMedia : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public Guid MediaId { get; set; }
    public TruckMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Truck? Truck { get; set; }
    public virtual Media? Media { get; set; }
}
