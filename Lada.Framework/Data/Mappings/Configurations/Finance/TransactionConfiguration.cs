using Lada.Framework.Data.Domains.Finance.Wallets;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Finance;

/// <summary>
/// A transaction points at two wallets: its own and, for a transfer, the other side. Removing a
/// wallet must not cascade into the other wallet's history.
/// </summary>
public class TransactionConfiguration : IEntityTypeConfiguration<Transaction>
{
    public void Configure(EntityTypeBuilder<Transaction> builder)
    {
        builder.HasOne(x => x.Wallet).WithMany().HasForeignKey(x => x.WalletId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.RelatedWallet).WithMany().HasForeignKey(x => x.RelatedWalletId).OnDelete(DeleteBehavior.Restrict);
        builder.HasIndex(x => x.TransferGroupId);
    }
}
