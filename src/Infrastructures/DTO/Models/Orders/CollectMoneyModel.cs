/*
 * Adds the chosen collect-money type to an int-keyed base model.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

public class CollectMoneyModel : BaseModel<int>
{
    public OrderFinEnum.CollectMoneyType Type { get; set; }
}
