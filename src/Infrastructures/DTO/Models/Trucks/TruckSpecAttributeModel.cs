using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckSpecAttributeModel : BaseModel<int>
{
    public string Name { get; set; }
}
