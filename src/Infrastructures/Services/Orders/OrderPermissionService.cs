/*
 * Decides whether a user may edit an order. The order overload passes the order's customer and
 * sale ids to the id-based check, which grants access to the customer's manager, to the assigned
 * sale, or to a holder of the Founder role.
 */
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public class OrderPermissionService : IOrderPermissionService
    {
        private readonly ICustomerService _customerService;
        private readonly IUserRoleResolver _userRoleResolver;
        public OrderPermissionService(ICustomerService customerService, IUserRoleResolver userRoleResolver)
        {
            _customerService = customerService;
            _userRoleResolver = userRoleResolver;
        }

        public Task<bool> CanEditOrderAsync(Lada.Framework.Data.Domains.Orders.Order order, int userId)
            => CanEditOrderAsync(order.CustomerId, order.SaleId, userId);

        /// <summary>
        /// Returns at the first rule that grants access. The role lookup happens only when the user
        /// is neither the customer's manager nor the assigned sale.
        /// </summary>
        public async Task<bool> CanEditOrderAsync(int customerId, int? saleId, int userId)
        {
            // A non-positive userId is refused outright, so no lookup is made for it.
            if (userId <= 0) return false;

            var customer = await _customerService.GetManagerById(customerId);
            if (customer is not null && customer.ManagerId == userId)
            {
                return true;
            }

            // A null saleId never equals userId, so an order without a sale falls through to the
            // role check.
            if (saleId == userId)
            {
                return true;
            }

            var roles = await _userRoleResolver.GetRolesAsync(userId);
            // The role name is compared ignoring case, so a role named "founder" also passes.
            return roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        }
    }
}
