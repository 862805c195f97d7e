using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// A named list of wards shown together on the map.
/// </summary>
public class MapWardList : BaseEntityWithKey<int>
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ICollection<MapWardListWard> Wards { get; set; } = new List<MapWardListWard>();
}
