namespace Soldevel.BackEnd.Infrastructures.DTO.Categories;

/// <summary>
/// A current (two-level) ward with its province.
/// </summary>
public class MapWardItem
{
    public int LocationId { get; set; }
    public string? Code { get; set; }
    public string? Prefix { get; set; }
    public string Name { get; set; } = "";
    public int ProvinceId { get; set; }
    public string ProvinceName { get; set; } = "";
}
