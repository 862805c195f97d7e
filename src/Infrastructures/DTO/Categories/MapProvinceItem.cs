namespace Soldevel.BackEnd.Infrastructures.DTO.Categories;

/// <summary>
/// A current province with its display name (prefix and name) and its number of wards.
/// </summary>
public class MapProvinceItem
{
    public int ProvinceId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public int WardCount { get; set; }
}
