using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// The customer whose price list is the listed (default) one: the first customer flagged
/// IsDefaultCustomer, the same pick the fee quote makes. 0 when none is declared, which callers
/// read as "no default list" rather than as a customer id.
/// </summary>
public static class DefaultCustomerResolver
{
    public static async Task<int> ResolveDefaultCustomerIdAsync(IRepository<Customer> customerRepository)
    {
        return await customerRepository.Query()
            .Where(c => c.IsDefaultCustomer)
            .OrderBy(c => c.Id)
            .Select(c => c.Id)
            .FirstOrDefaultAsync();
    }
}
