using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Mappings.DbContexts;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// The default customer ("khách mặc định", IsDefaultCustomer) that owns the listed price list the
/// price screens, fee quotes and internal price frames read, and that no screen declares (the
/// customer screens leave it out): added once where the database has none. Its prices are set on
/// the default price list screen.
/// </summary>
public static class DefaultCustomerSeed
{
    public static void Apply(LadaDbContext context)
    {
        if (context.Set<Customer>().Any(c => c.IsDefaultCustomer)) return;
        var now = DateTimeOffset.Now;
        context.Add(new Customer
        {
            FullName = "Khách mặc định", IsDefaultCustomer = true, Status = CustomerStatus.Active,
            CreatedTime = now, UpdatedTime = now,
        });
        context.SaveChanges();
    }
}
