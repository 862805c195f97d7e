/*
 * Editable fields of a location: its parent and city, display data, type, owning agency, a
 * surcharge and coordinates.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

public class LocationModel : BaseModel<int>
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
    public int ParentId { get; set; }
    public int CityId { get; set; }
    public byte Level { get; set; }
    /// <summary>
    /// The string fields below default to empty rather than null, so consumers can compare or join
    /// them without null checks; Name has no default.
    /// </summary>
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string ParentName { get; set; } = "";
    public string CityName { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string CombinedName { get; set; } = "";
    public LocationType Type { get; set; }
    public int AgencyId { get; set; }
    public decimal Surcharge { get; set; }
    public double Lat { get; set; }
    public double Long { get; set; }
    public int LevelType { get; set; } = 3;
}
