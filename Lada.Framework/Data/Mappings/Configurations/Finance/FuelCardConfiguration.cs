using Lada.Framework.Data.Domains.Finance;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Finance;

/// <summary>The QR code printed on a card finds it, so it is indexed (IX_FuelCards_QrCode).</summary>
public class FuelCardConfiguration : IEntityTypeConfiguration<FuelCard>
{
    public void Configure(EntityTypeBuilder<FuelCard> builder)
    {
        builder.HasIndex(x => x.QrCode);
    }
}
