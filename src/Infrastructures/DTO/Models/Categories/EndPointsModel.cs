/*
 * Describes a link between two points by their ids and a distance; LevelType defaults to 3.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

public class EndPointsModel : BaseModel<int>
{
    public int StartId { get; set; }
    public int EndId { get; set; }
    public int Distance { get; set; }

    public int LevelType { get; set; } = 3;
}
