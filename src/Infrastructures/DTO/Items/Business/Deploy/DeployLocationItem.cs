namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;

/// <summary>
/// A location with orders waiting for a deploy run, as the Deploy_* procedures return it.
/// </summary>
public class DeployLocationItem
{
    public int LocationId { get; set; }
    public string? LocationName { get; set; }
    public int ParentId { get; set; }
    public string? ParentName { get; set; }
    public int CityId { get; set; }
    public string? CityName { get; set; }
    public int OrderCount { get; set; }
    public double? Lat { get; set; }
    public double? Long { get; set; }
}
