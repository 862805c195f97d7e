/*
 * Declares management of order fail reasons: SmartTable search, create-or-update, load by id,
 * delete and lookup by an int type.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.OrderBusiness
{
    public interface IOrderFailReasonService
    {
        Task<SmartTableResult<OrderFailReasonItem>> Search(SmartTableParam param);

        Task<BaseResult> CreateOrUpdate(OrderFailReasonModel model);

        Task<OrderFailReasonModel> GetById(int id);

        /// <summary>
        /// Delete takes the whole model, the same type GetById returns, rather than an id.
        /// </summary>
        Task<BaseResult> Delete(OrderFailReasonModel model);

        Task<List<OrderFailReasonItem>> GetByType(int type);
    }
}
