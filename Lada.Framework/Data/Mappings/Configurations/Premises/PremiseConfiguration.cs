using Lada.Framework.Data.Domains.Premises;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Premises;

/// <summary>
/// A premise points at its agency and at three locations (province, district, ward), and owns one
/// financial row and its contacts, scores and photos.
/// </summary>
public class PremiseConfiguration : IEntityTypeConfiguration<Premise>
{
    public void Configure(EntityTypeBuilder<Premise> builder)
    {
        builder.ToTable("Premises");
        builder.HasOne(x => x.Agency).WithMany().HasForeignKey(x => x.AgencyId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.City).WithMany().HasForeignKey(x => x.CityId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.District).WithMany().HasForeignKey(x => x.DistrictId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.Ward).WithMany().HasForeignKey(x => x.WardId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.Financial).WithOne(x => x.Premise).HasForeignKey<PremiseFinancial>(x => x.PremiseId);
        builder.HasMany(x => x.Contacts).WithOne(x => x.Premise).HasForeignKey(x => x.PremiseId);
        builder.HasMany(x => x.Scores).WithOne(x => x.Premise).HasForeignKey(x => x.PremiseId);
        builder.HasMany(x => x.PremiseMedias).WithOne(x => x.Premise).HasForeignKey(x => x.PremiseId);
    }
}
