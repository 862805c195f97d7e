/*
 * Declares order operations for a driver app user: history and active-order searches and order
 * lookup, each scoped by userId. It also declares pickup, delivery and return steps with matching
 * failure calls, and reordering of orders.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp
{
    public interface IDriverAppOrderService
    {
        Task<SmartTableResult<DriverOrderHistoryItem>> Search(SmartTableParam param, int userId);
        Task<SmartTableResult<OpsOrderItem>> SearchActiveOrders(SmartTableParam param, int userId);
        Task<OpsOrderItem> GetById(int id, int userId);

        /// <summary>
        /// Each success call has a Fail counterpart. The three Fail calls share DriverAppFailModel,
        /// and all six return OrderTrackResult.
        /// </summary>
        Task<OrderTrackResult> Pickup(DriverAppPickupModel model);
        Task<OrderTrackResult> PickupFail(DriverAppFailModel model);
        Task<OrderTrackResult> Delivery(DriverAppDeliveryModel model);
        Task<OrderTrackResult> DeliveryFail(DriverAppFailModel model);
        Task<OrderTrackResult> Return(DriverAppReturnModel model);
        Task<OrderTrackResult> ReturnFail(DriverAppFailModel model);
        Task<BaseResult> ReorderOrders(ReorderModel model, int userId);
    }
}
