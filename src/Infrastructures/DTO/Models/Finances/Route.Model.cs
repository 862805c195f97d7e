/*
 * A route with a name, optional description, a minimum and maximum distance, and display order.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class RouteModel : BaseModel<int>
{
    public string Name { get; set; }

    public string? Description { get; set; }

    public int DistanceMin { get; set; }

    public int DistanceMax { get; set; }

    public int DisplayOrder { get; set; }
}
