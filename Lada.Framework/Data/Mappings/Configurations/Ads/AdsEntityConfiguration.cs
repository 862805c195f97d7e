/*
 * Entity Framework Core fluent mappings for the ads model, where a connection owns accounts, an
 * account owns campaigns, a campaign owns groups, and a group owns items and keywords. They also
 * set decimal precision for bids, budgets and metrics, and a unique daily-metric key. Each class
 * configures one entity type through IEntityTypeConfiguration.
 */
using Lada.Framework.Data.Domains.Ads;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Ads;

// An ad group reaches its account both directly and through its campaign, a keyword its campaign
// both directly and through its group: only the campaign path cascades, so SQL Server accepts it.
public class AdsGroupConfiguration : IEntityTypeConfiguration<AdsGroup>
{
    public void Configure(EntityTypeBuilder<AdsGroup> builder)
    {
        // No OnDelete is given, so EF Core's default applies, which is a cascade when
        // AdsCampaignId is non-nullable. Deleting a campaign then deletes its groups.
        builder.HasOne(x => x.AdsCampaign).WithMany(x => x.Groups).HasForeignKey(x => x.AdsCampaignId);
        // WithMany() without a navigation means the account keeps no group collection. Restrict
        // makes this second path to the account non-cascading.
        builder.HasOne(x => x.AdsAccount).WithMany().HasForeignKey(x => x.AdsAccountId).OnDelete(DeleteBehavior.Restrict);
        // HasPrecision(18, 4) gives 18 digits with 4 after the point, so the widest value is 14
        // digits, then .9999.
        builder.Property(x => x.CpcBid).HasPrecision(18, 4);
        builder.Property(x => x.BudgetAmount).HasPrecision(18, 4);
    }
}

public class AdsCampaignConfiguration : IEntityTypeConfiguration<AdsCampaign>
{
    public void Configure(EntityTypeBuilder<AdsCampaign> builder)
    {
        // This is the account-to-campaign link with the default delete behaviour, the path that
        // the campaign-to-group cascade continues.
        builder.HasOne(x => x.AdsAccount).WithMany(x => x.Campaigns).HasForeignKey(x => x.AdsAccountId);
        builder.Property(x => x.BudgetAmount).HasPrecision(18, 4);
    }
}

public class AdsAccountConfiguration : IEntityTypeConfiguration<AdsAccount>
{
    public void Configure(EntityTypeBuilder<AdsAccount> builder)
    {
        // Links each account to its connection through AdsConnectionId, using the default delete
        // behaviour.
        builder.HasOne(x => x.AdsConnection).WithMany(x => x.Accounts).HasForeignKey(x => x.AdsConnectionId);
    }
}

public class AdsItemConfiguration : IEntityTypeConfiguration<AdsItem>
{
    public void Configure(EntityTypeBuilder<AdsItem> builder)
    {
        builder.HasOne(x => x.AdsGroup).WithMany(x => x.Items).HasForeignKey(x => x.AdsGroupId);
        // SetNull keeps items when their creative is deleted and clears AdsCreativeId, which
        // requires that key to accept null.
        builder.HasOne(x => x.AdsCreative).WithMany(x => x.Items).HasForeignKey(x => x.AdsCreativeId).OnDelete(DeleteBehavior.SetNull);
    }
}

public class AdsKeywordConfiguration : IEntityTypeConfiguration<AdsKeyword>
{
    public void Configure(EntityTypeBuilder<AdsKeyword> builder)
    {
        // The keyword-to-campaign link, with no navigation back, keeps the default delete
        // behaviour.
        builder.HasOne(x => x.AdsCampaign).WithMany().HasForeignKey(x => x.AdsCampaignId);
        // Restrict stops the path through the group from also cascading into keywords.
        builder.HasOne(x => x.AdsGroup).WithMany(x => x.Keywords).HasForeignKey(x => x.AdsGroupId).OnDelete(DeleteBehavior.Restrict);
        builder.Property(x => x.CpcBid).HasPrecision(18, 4);
    }
}

public class AdsMetricDailyConfiguration : IEntityTypeConfiguration<AdsMetricDaily>
{
    public void Configure(EntityTypeBuilder<AdsMetricDaily> builder)
    {
        // The unique index over Level, EntityId and Date allows one row per entity per day, so a
        // second row for the same day is rejected.
        builder.HasIndex(x => new { x.Level, x.EntityId, x.Date }).IsUnique();
        builder.Property(x => x.Cost).HasPrecision(18, 4);
        builder.Property(x => x.Conversions).HasPrecision(18, 4);
        builder.Property(x => x.ConversionValue).HasPrecision(18, 4);
        // Ctr keeps six decimals, as in 0.034567, while cost, conversions and CPC keep four.
        builder.Property(x => x.Ctr).HasPrecision(18, 6);
        builder.Property(x => x.Cpc).HasPrecision(18, 4);
    }
}

public class AdsScheduleConfiguration : IEntityTypeConfiguration<AdsSchedule>
{
    public void Configure(EntityTypeBuilder<AdsSchedule> builder)
    {
        // HasPrecision(9, 4) leaves at most five digits before the point, so 1.2500 and 99999.9999
        // fit.
        builder.Property(x => x.BidModifier).HasPrecision(9, 4);
    }
}
