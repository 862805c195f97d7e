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

public class PremiseFinancialConfiguration : IEntityTypeConfiguration<PremiseFinancial>
{
    public void Configure(EntityTypeBuilder<PremiseFinancial> builder)
    {
        builder.Property(x => x.AskingRent).HasPrecision(18, 2);
        builder.Property(x => x.NegotiatedRent).HasPrecision(18, 2);
    }
}

public class PremiseScoreConfiguration : IEntityTypeConfiguration<PremiseScore>
{
    public void Configure(EntityTypeBuilder<PremiseScore> builder)
    {
        builder.Property(x => x.NumericValue).HasPrecision(18, 4);
        builder.HasOne(x => x.Criteria).WithMany().HasForeignKey(x => x.CriteriaId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.SelectedOption).WithMany().HasForeignKey(x => x.SelectedOptionId).OnDelete(DeleteBehavior.Restrict);
    }
}

public class PremiseScoringOptionConfiguration : IEntityTypeConfiguration<PremiseScoringOption>
{
    public void Configure(EntityTypeBuilder<PremiseScoringOption> builder)
    {
        builder.Property(x => x.MinValue).HasPrecision(18, 4);
        builder.Property(x => x.MaxValue).HasPrecision(18, 4);
        builder.HasOne(x => x.Criteria).WithMany(x => x.Options).HasForeignKey(x => x.CriteriaId);
    }
}
