using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Link of one ward (LocationId) to a map ward list; removed links are soft-deleted.
/// </summary>
public class MapWardListWard : BaseEntityWithKey<int>
{
    public int MapWardListId { get; set; }
    public MapWardList? MapWardList { get; set; }
    public int LocationId { get; set; }
}
