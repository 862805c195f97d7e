namespace Soldevel.BackEnd.Infrastructures.DTO.Categories;

/// <summary>
/// A map ward list for editing: the ward ids to save and, on read, the wards themselves.
/// </summary>
public class MapWardListModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<int> LocationIds { get; set; } = new();
    public List<MapWardItem> Wards { get; set; } = new();
}
