/*
 * A minimal truck entry holding a plate, brand and model.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckOptionItem
{
    public int Id { get; set; }
    public string? LicensePlate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
}
