/*
 * Pairs an alternative name with one truck component type id.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckComponentTypeAliasModel
{
    public int ComponentTypeId { get; set; }
    public string Alias { get; set; }
}
