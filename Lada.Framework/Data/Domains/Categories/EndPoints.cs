using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Road distance between two wards (StartId and EndId are Location ids), in metres.
/// </summary>
public class EndPoints : BaseEntityWithKey<int>
{
    public int StartId { get; set; }
    public int EndId { get; set; }
    public int Distance { get; set; }
    public string? DistanceText { get; set; }
    public LocationLevelType LevelType { get; set; }
}
