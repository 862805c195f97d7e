using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Package weight and size of an order, with unit-level detail for multi-unit orders.
    /// </summary>
    public interface IOrderPackageService
    {
        Task<UpdateOrderPackageModel> GetByOrderId(int orderId);
        
        /// <summary>
        /// Get order package details along with order units for multi-unit orders
        /// </summary>
        Task<UpdateOrderPackageWithUnitsModel> GetByOrderIdWithUnits(int orderId);
        
        /// <summary>
        /// Saves package changes; callers that need unit detail read GetByOrderIdWithUnits.
        /// </summary>
        Task<BaseResult> Update(UpdateOrderPackageModel model);
    }
}
