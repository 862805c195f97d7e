/*
 * Adds the one target OrderStatus to the inherited key model for a status update.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

public class BatchOrderStatusUpdateModel : KeyModels<int>
{
    public OrderStatus OrderStatus { get; set; }
}
