namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

/// <summary>
/// Only the id is needed for a soft delete.
/// </summary>
public class TruckMaintDeleteModel
{
    public int Id { get; set; }  // Chỉ cần ID cho soft delete
}
