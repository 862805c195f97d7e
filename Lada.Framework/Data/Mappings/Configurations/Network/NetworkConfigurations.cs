/*
 * Shapes the franchise network tables in the EF Core model: decimal precision for wallet,
 * settlement, pricing, volume and map figures, string lengths, lookup indexes, and two one-to-many
 * links. Each class configures one entity on its own, and no class relies on another running
 * first. Changing any precision, length or index here changes the database schema, so the
 * migrations must follow.
 */
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Network;

// Money is stored in whole đồng with two decimals of room; coefficients and rates need four.
// The unique indexes are the lookups the services treat as one-row (code hash, slugs, one wallet
// and one profile per agency).

public class FranchiseWalletConfiguration : IEntityTypeConfiguration<FranchiseWallet>
{
    public void Configure(EntityTypeBuilder<FranchiseWallet> b)
    {
        // Inserting a second wallet for an AgencyId that already has one fails on save, so
        // creating a wallet must first check for an existing one.
        b.HasIndex(x => x.AgencyId).IsUnique();
        // (18, 2) allows values up to 9,999,999,999,999,999.99 in each money column of the wallet.
        b.Property(x => x.BalanceAmount).HasPrecision(18, 2);
        b.Property(x => x.HoldAmount).HasPrecision(18, 2);
        b.Property(x => x.MinBalance).HasPrecision(18, 2);
        b.Property(x => x.WarningThreshold).HasPrecision(18, 2);
        b.Property(x => x.WithdrawMin).HasPrecision(18, 2);
    }
}

public class FranchiseWalletEntryConfiguration : IEntityTypeConfiguration<FranchiseWalletEntry>
{
    public void Configure(EntityTypeBuilder<FranchiseWalletEntry> b)
    {
        // AgencyId leads the index, so it serves one agency's entries filtered or ordered by
        // EventAt, for example that agency's entries within one month.
        b.HasIndex(x => new { x.AgencyId, x.EventAt });
        // OrderId and SettlementId are indexed separately and neither is unique, so several
        // entries may point at one order or at one settlement.
        b.HasIndex(x => x.OrderId);
        b.HasIndex(x => x.SettlementId);
        b.Property(x => x.Amount).HasPrecision(18, 2);
        b.Property(x => x.BaseAmount).HasPrecision(18, 2);
        // ChargeWeightGram shares the money shape, so a weight such as 1250.5 grams is kept with
        // its two decimals.
        b.Property(x => x.ChargeWeightGram).HasPrecision(18, 2);
        b.Property(x => x.DebtBookedTotalAtReserve).HasPrecision(18, 2);
        // Basis is limited to 512 characters in the column.
        b.Property(x => x.Basis).HasMaxLength(512);
    }
}

public class FranchiseSettlementConfiguration : IEntityTypeConfiguration<FranchiseSettlement>
{
    public void Configure(EntityTypeBuilder<FranchiseSettlement> b)
    {
        // The index is not unique, so the model allows more than one settlement row for an agency
        // and period, and the index only speeds up finding them.
        b.HasIndex(x => new { x.AgencyId, x.Period });
        b.Property(x => x.OpeningBalance).HasPrecision(18, 2);
        b.Property(x => x.NetAmount).HasPrecision(18, 2);
        b.Property(x => x.ClosingBalance).HasPrecision(18, 2);
    }
}

public class FranchiseSettlementTotalConfiguration : IEntityTypeConfiguration<FranchiseSettlementTotal>
{
    public void Configure(EntityTypeBuilder<FranchiseSettlementTotal> b) => b.Property(x => x.Amount).HasPrecision(18, 2);
}

/// <summary>
/// Deposits and withdrawals keep Amount at the wallet's (18, 2) scale, so their values line up with
/// BalanceAmount digit for digit.
/// </summary>
public class FranchiseWalletDepositConfiguration : IEntityTypeConfiguration<FranchiseWalletDeposit>
{
    public void Configure(EntityTypeBuilder<FranchiseWalletDeposit> b) => b.Property(x => x.Amount).HasPrecision(18, 2);
}

public class FranchiseWalletWithdrawalConfiguration : IEntityTypeConfiguration<FranchiseWalletWithdrawal>
{
    public void Configure(EntityTypeBuilder<FranchiseWalletWithdrawal> b) => b.Property(x => x.Amount).HasPrecision(18, 2);
}

public class FranchisePortalAccessCodeConfiguration : IEntityTypeConfiguration<FranchisePortalAccessCode>
{
    public void Configure(EntityTypeBuilder<FranchisePortalAccessCode> b)
    {
        // A duplicate CodeHash fails on save, so each stored hash resolves to a single access
        // code, while several codes may share one FranchiseLeadId.
        b.HasIndex(x => x.CodeHash).IsUnique();
        b.HasIndex(x => x.FranchiseLeadId);
        b.Property(x => x.CodeHash).HasMaxLength(128);
        // CodePrefix is capped at 8 characters.
        b.Property(x => x.CodePrefix).HasMaxLength(8);
    }
}

public class FranchisePortalSectionConfiguration : IEntityTypeConfiguration<FranchisePortalSection>
{
    public void Configure(EntityTypeBuilder<FranchisePortalSection> b)
    {
        // Slug and Code are each unique on their own, so two sections may not share either value
        // even when the other one differs.
        b.HasIndex(x => x.Slug).IsUnique();
        b.HasIndex(x => x.Code).IsUnique();
        b.Property(x => x.Slug).HasMaxLength(128);
        b.Property(x => x.Code).HasMaxLength(64);
    }
}

public class AgencyProfileConfiguration : IEntityTypeConfiguration<AgencyProfile>
{
    public void Configure(EntityTypeBuilder<AgencyProfile> b)
    {
        b.HasIndex(x => x.AgencyId).IsUnique();
        b.HasIndex(x => x.Slug).IsUnique();
        b.Property(x => x.Slug).HasMaxLength(128);
        // (9, 6) gives three whole digits and six decimals, which is enough for any coordinate
        // from -180.000000 to 180.000000.
        b.Property(x => x.Latitude).HasPrecision(9, 6);
        b.Property(x => x.Longitude).HasPrecision(9, 6);
        // WithOne() gives hour exceptions no navigation back to their profile, and AgencyProfileId
        // is their foreign key.
        b.HasMany(x => x.HourExceptions).WithOne().HasForeignKey(x => x.AgencyProfileId);
    }
}

public class FranchiseTierVolumeConfiguration : IEntityTypeConfiguration<FranchiseTierVolume>
{
    public void Configure(EntityTypeBuilder<FranchiseTierVolume> b)
    {
        // The per-day volumes keep two decimals, so an average such as 12.75 deliveries a day is
        // stored as it is.
        b.Property(x => x.DeliveryPerDay).HasPrecision(18, 2);
        b.Property(x => x.PickupPerDay).HasPrecision(18, 2);
        b.Property(x => x.SalesPerDay).HasPrecision(18, 2);
    }
}

public class FranchiseBusinessPlanSettingConfiguration : IEntityTypeConfiguration<FranchiseBusinessPlanSetting>
{
    public void Configure(EntityTypeBuilder<FranchiseBusinessPlanSetting> b)
    {
        // (9, 2) allows growth percentages up to 9,999,999.99, for example 12.50.
        b.Property(x => x.GrowthYear1Percent).HasPrecision(9, 2);
        b.Property(x => x.GrowthYear2Percent).HasPrecision(9, 2);
    }
}

public class FranchisePriceConfiguration : IEntityTypeConfiguration<FranchisePriceLine>
{
    public void Configure(EntityTypeBuilder<FranchisePriceLine> b)
    {
        // Each ward appears at most once in a price version, so saving a second line with the same
        // VersionId and WardId fails.
        b.HasIndex(x => new { x.VersionId, x.WardId }).IsUnique();
        b.Property(x => x.PotentialScore).HasPrecision(9, 2);
        // AreaKm2 uses (12, 2), which leaves up to 10 whole digits.
        b.Property(x => x.AreaKm2).HasPrecision(12, 2);
    }
}

public class FranchisePriceVersionConfiguration : IEntityTypeConfiguration<FranchisePriceVersion>
{
    /// <summary>
    /// VatRate keeps four decimals and five whole digits.
    /// </summary>
    public void Configure(EntityTypeBuilder<FranchisePriceVersion> b) => b.Property(x => x.VatRate).HasPrecision(9, 4);
}

public class InternalPriceVersionConfiguration : IEntityTypeConfiguration<InternalPriceVersion>
{
    public void Configure(EntityTypeBuilder<InternalPriceVersion> b)
    {
        // A second version with an existing VersionCode fails on save.
        b.HasIndex(x => x.VersionCode).IsUnique();
        b.Property(x => x.DefaultCoefficient).HasPrecision(9, 4);
        // Cells point back through Version and VersionId, so a version's Cells and a cell's
        // Version use the same link.
        b.HasMany(x => x.Cells).WithOne(x => x.Version).HasForeignKey(x => x.VersionId);
    }
}

public class InternalPriceCellConfiguration : IEntityTypeConfiguration<InternalPriceCell>
{
    public void Configure(EntityTypeBuilder<InternalPriceCell> b)
    {
        b.Property(x => x.BasePrice).HasPrecision(18, 2);
        b.Property(x => x.Value).HasPrecision(18, 2);
        // Coefficient keeps four decimals like the version's DefaultCoefficient, while BasePrice
        // and Value keep the (18, 2) money shape.
        b.Property(x => x.Coefficient).HasPrecision(9, 4);
    }
}

public class AgencyWebEventDailyConfiguration : IEntityTypeConfiguration<AgencyWebEventDaily>
{
    /// <summary>
    /// There is one row per Date, AgencyId and EventType, so adding to a day's count must update
    /// the existing row, because inserting a second one fails.
    /// </summary>
    public void Configure(EntityTypeBuilder<AgencyWebEventDaily> b) => b.HasIndex(x => new { x.Date, x.AgencyId, x.EventType }).IsUnique();
}

public class AgencyWebEventConfiguration : IEntityTypeConfiguration<AgencyWebEvent>
{
    /// <summary>
    /// AgencyId leads the index, so it serves an agency's individual events filtered or ordered by
    /// CreatedAt.
    /// </summary>
    public void Configure(EntityTypeBuilder<AgencyWebEvent> b) => b.HasIndex(x => new { x.AgencyId, x.CreatedAt });
}
