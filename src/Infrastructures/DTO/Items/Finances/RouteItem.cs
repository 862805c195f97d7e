/*
 * Describes a named route as a distance band from DistanceMin to DistanceMax, ordered by
 * DisplayOrder.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class RouteItem : BaseItem<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int DistanceMin { get; set; }
    public int DistanceMax { get; set; }
    public int DisplayOrder { get; set; }
}
