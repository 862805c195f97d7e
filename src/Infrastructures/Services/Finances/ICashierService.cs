using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service cho cashier collect orders to hold
    /// </summary>
    public interface ICashierService
    {
        /// <summary>
        /// Search cashier balance list
        /// </summary>
        Task<SmartTableResult<CashierBalanceItem>> Search(SmartTableParam param, int userId);

        /// <summary>
        /// Get cashier orders for collection
        /// </summary>
        Task<List<CashierBalanceOrderItem>> GetOrders(int userId, int currentUserId);

        /// <summary>
        /// Collect orders to hold
        /// </summary>
        Task<BaseResult> CollectCashier(CollectCashierModel model);
    }
}
