/*
 * Adds the ads tables to the partial LadaDbContext as DbSet properties; by EF Core convention each
 * table takes its property name unless a configuration maps it otherwise.
 */
using Lada.Framework.Data.Domains.Ads;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<AdsAccount> AdsAccounts { get; set; }
    public DbSet<AdsCampaign> AdsCampaigns { get; set; }
    public DbSet<AdsConnection> AdsConnections { get; set; }
    public DbSet<AdsCreative> AdsCreatives { get; set; }
    public DbSet<AdsGroup> AdsGroups { get; set; }
    public DbSet<AdsIssueDismissal> AdsIssueDismissals { get; set; }
    public DbSet<AdsItem> AdsItems { get; set; }
    public DbSet<AdsKeyword> AdsKeywords { get; set; }
    /// <summary>
    /// Spelled AdsMetricDailies; queries and, by convention, the table use this exact name.
    /// </summary>
    public DbSet<AdsMetricDaily> AdsMetricDailies { get; set; }
    public DbSet<AdsSchedule> AdsSchedules { get; set; }
    public DbSet<AdsTargeting> AdsTargetings { get; set; }
    public DbSet<AdsSyncLog> AdsSyncLogs { get; set; }
}
