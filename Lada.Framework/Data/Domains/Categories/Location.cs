using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// A province (Level 1), district (Level 2) or ward (Level 3); ParentId links a row to the one
/// above it, and LevelType tells the three-level scheme from the two-level one.
/// </summary>
public class Location : BaseEntityWithKey<int>
{
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public string? Description { get; set; }
    public string? Prefix { get; set; }
    public string? CombinedName { get; set; }
    public string? UnsignCombinedName { get; set; }
    /// <summary>Name with its administrative prefix, e.g. "Thành phố Hà Nội".</summary>
    public string? NameWithType { get; set; }
    public byte Level { get; set; }
    public LocationLevelType LevelType { get; set; }
    public LocationType Type { get; set; }
    public int ParentId { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>Agency that covers this location; 0 when none.</summary>
    public int AgencyId { get; set; }
    public decimal Surcharge { get; set; }
    public double Lat { get; set; }
    public double Long { get; set; }
    /// <summary>For an old three-level ward: the two-level ward it was merged into.</summary>
    public int? MappedWardId { get; set; }
}
