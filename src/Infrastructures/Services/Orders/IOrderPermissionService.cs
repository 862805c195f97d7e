using Lada.Framework.Data.Domains.Orders;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Service for checking user permissions related to order operations
    /// </summary>
    public interface IOrderPermissionService
    {
        /// <summary>
        /// Check if user can edit an order
        /// Rules:
        /// - Sale user: can only edit their own orders, cannot edit status
        /// - Non-sale user: cannot edit orders where Sale user has used (has phone, customer, or address)
        /// </summary>
        /// <param name="order">Order entity</param>
        /// <param name="userId">Current user ID</param>
        /// <returns>True if user has permission to edit</returns>
        Task<bool> CanEditOrderAsync(Order order, int userId);
        
        /// <summary>
        /// Check if user can edit an order by its customer ID and sale ID
        /// </summary>
        Task<bool> CanEditOrderAsync(int customerId, int? saleId, int userId);
    }
}
