/*
 * Serves field operations on orders: searching and fetching by id, both scoped by the calling user
 * id, and recording pickup and delivery, both returning an OrderTrackResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

public interface IOperationService
{
    Task<SmartTableResult<OpsOrderItem>> Search(SmartTableParam param, int userId);
    Task<OpsOrderItem> GetById(int id, int userId);
    Task<OrderTrackResult> Pickup(PickupModel model);
    Task<OrderTrackResult> Delivery(DeliveryModel model);
}
