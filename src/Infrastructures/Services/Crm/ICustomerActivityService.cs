/*
 * Declares customer activity queries. One takes an explicit date, a list of sale ids and an
 * optional active flag. The inactive-scope methods take an optional date and sale id plus the
 * current user, and resolve a CustomerActivityScope.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICustomerActivityService
    {
        Task<List<CustomerActivityItem>> GetByActivityAsync(
            DateTimeOffset asOfDate,
            IReadOnlyList<int> saleIds,
            bool? isActive);

        Task<List<CustomerActivityItem>> GetInactiveInScopeAsync(
            DateTimeOffset? asOfDate,
            int? saleId,
            CurrentUser currentUser);

        Task<CustomerActivityScope> ResolveInactiveScopeAsync(int? saleId, CurrentUser currentUser);
    }
}
