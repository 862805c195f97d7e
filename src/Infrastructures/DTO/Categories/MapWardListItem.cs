namespace Soldevel.BackEnd.Infrastructures.DTO.Categories;

/// <summary>
/// A map ward list in the overview, with the number of its wards that are not deleted.
/// </summary>
public class MapWardListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int WardCount { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public string? UpdatedByUserName { get; set; }
}
