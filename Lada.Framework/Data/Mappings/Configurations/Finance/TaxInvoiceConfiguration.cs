using Lada.Framework.Data.Domains.Finance;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Finance;

/// <summary>
/// A slip and its tax invoice point at each other through two keys (slip.TaxInvoiceId and
/// invoice.CustomerReconciliationSlipId); they are two separate links, neither cascading.
/// </summary>
public class TaxInvoiceConfiguration : IEntityTypeConfiguration<TaxInvoice>
{
    public void Configure(EntityTypeBuilder<TaxInvoice> builder)
    {
        builder.HasOne(x => x.CustomerReconciliationSlip).WithMany()
            .HasForeignKey(x => x.CustomerReconciliationSlipId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<CustomerReconciliationSlip>().WithOne(s => s.TaxInvoice)
            .HasForeignKey<CustomerReconciliationSlip>(s => s.TaxInvoiceId).OnDelete(DeleteBehavior.Restrict);
        builder.Property(x => x.TotalAmount).HasPrecision(18, 2);
        builder.Property(x => x.VatRate).HasPrecision(5, 2);
        builder.Property(x => x.VatAmount).HasPrecision(18, 2);
        builder.Property(x => x.TotalAmountIncludingVat).HasPrecision(18, 2);
    }
}
