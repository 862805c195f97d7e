using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

/// <summary>
/// Garage create or update input; an Id of zero or less creates a new garage.
/// </summary>
public class GarageModel : BaseModel<int>
{
    public string Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? ContactPerson { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
}
