/*
 * Names one maintenance attribute that maintenance detail lines can refer to.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckMaintAttributeModel : BaseModel<int>
{
    public string Name { get; set; }
}
