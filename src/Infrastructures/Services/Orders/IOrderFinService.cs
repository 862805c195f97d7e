/*
 * Declares order finance operations: a per-order recompute, a load and update pair on
 * UpdateOrderFinModel, and money collection.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public interface IOrderFinService
    {
        /// <summary>
        /// Takes the updater's id and name directly instead of a model.
        /// </summary>
        Task<BaseResult> UpdateOrderFinAsync(int orderId, int updatedBy, string updatedByUserName);

        Task<UpdateOrderFinModel> GetById(int id);

        Task<BaseResult> Update(UpdateOrderFinModel model);
        Task<BaseResult> Collect(CollectMoneyModel model);
    }
}
