/*
 * Maps the CustomerAddress entity to a table whose name is the class name itself.
 */
using Lada.Framework.Data.Domains.Crm;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Crm;

// The migrations name this table in the singular.
public class CustomerAddressConfiguration : IEntityTypeConfiguration<CustomerAddress>
{
    /// <summary>
    /// nameof gives "CustomerAddress", so renaming the class also renames the mapped table, and the
    /// migrations must then match.
    /// </summary>
    public void Configure(EntityTypeBuilder<CustomerAddress> builder) => builder.ToTable(nameof(CustomerAddress));
}
