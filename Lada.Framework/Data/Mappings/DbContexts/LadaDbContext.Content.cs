/*
 * Adds the content store, AI and analytics tables to the partial LadaDbContext, plus AiSets, a
 * wrapper that groups the six AI sets. The wrapper keeps only a reference to the context and reads
 * each set back from it on every access, so db.Ai.AiProviders and db.AiProviders are the same set
 * with one change tracker.
 */
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.ContentStore;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    // Content store
    public DbSet<ContentArticle> ContentArticles { get; set; }
    /// <summary>
    /// Article versions are their own set, so a version can be queried or inserted without loading
    /// its article.
    /// </summary>
    public DbSet<ContentArticleVersion> ContentArticleVersions { get; set; }
    public DbSet<ContentTopic> ContentTopics { get; set; }
    public DbSet<ContentAuthor> ContentAuthors { get; set; }
    public DbSet<ContentImage> ContentImages { get; set; }
    public DbSet<ContentAuditLog> ContentAuditLogs { get; set; }
    public DbSet<ContentStyleBase> ContentStyleBases { get; set; }
    public DbSet<ContentImageFrame> ContentImageFrames { get; set; }
    public DbSet<ContentImageReference> ContentImageReferences { get; set; }
    public DbSet<ContentAccessToken> ContentAccessTokens { get; set; }
    public DbSet<ContentRunLog> ContentRunLogs { get; set; }

    // AI
    public DbSet<AiProvider> AiProviders { get; set; }
    /// <summary>
    /// AiCallLogs and AnalyticsCallLogs below are different types in different tables.
    /// </summary>
    public DbSet<AiCallLog> AiCallLogs { get; set; }
    public DbSet<PromptTemplate> PromptTemplates { get; set; }
    public DbSet<MarketingContent> MarketingContents { get; set; }
    public DbSet<BrandRegistry> BrandRegistries { get; set; }
    public DbSet<BrandAsset> BrandAssets { get; set; }

    /// <summary>The AI tables as one group (<c>db.Ai.AiProviders</c>).</summary>
    public AiSets Ai => new(this);

    // Analytics (facts and dimensions the nightly jobs load)
    public DbSet<AnalyticsShipmentFact> AnalyticsShipmentFacts { get; set; }
    public DbSet<AnalyticsStopFact> AnalyticsStopFacts { get; set; }
    public DbSet<AnalyticsComplaintFact> AnalyticsComplaintFacts { get; set; }
    public DbSet<AnalyticsFuelFact> AnalyticsFuelFacts { get; set; }
    public DbSet<AnalyticsHubEventFact> AnalyticsHubEventFacts { get; set; }
    public DbSet<AnalyticsDimAgency> AnalyticsDimAgencies { get; set; }
    public DbSet<AnalyticsDimLocation> AnalyticsDimLocations { get; set; }
    public DbSet<AnalyticsDimGoodsCategory> AnalyticsDimGoodsCategories { get; set; }
    public DbSet<AnalyticsDimVehicle> AnalyticsDimVehicles { get; set; }
    public DbSet<AnalyticsDimRoute> AnalyticsDimRoutes { get; set; }
    public DbSet<AnalyticsDimPrice> AnalyticsDimPrices { get; set; }
    public DbSet<AnalyticsDimFeeConfig> AnalyticsDimFeeConfigs { get; set; }
    public DbSet<AnalyticsLoadRun> AnalyticsLoadRuns { get; set; }
    public DbSet<AnalyticsCallLog> AnalyticsCallLogs { get; set; }
    public DbSet<AnalyticsProvinceCodeMap> AnalyticsProvinceCodeMaps { get; set; }

    /// <summary>
    /// Primary-constructor class that captures db; every read of Ai builds a new one, which holds
    /// nothing but that reference. A new AI table needs both a DbSet on the context and a matching
    /// forward here.
    /// </summary>
    public sealed class AiSets(LadaDbContext db)
    {
        /// <summary>
        /// Expression-bodied, so each read fetches the context's current set rather than one taken
        /// at construction.
        /// </summary>
        public DbSet<AiProvider> AiProviders => db.AiProviders;
        public DbSet<AiCallLog> AiCallLogs => db.AiCallLogs;
        public DbSet<PromptTemplate> PromptTemplates => db.PromptTemplates;
        public DbSet<MarketingContent> MarketingContents => db.MarketingContents;
        public DbSet<BrandRegistry> BrandRegistries => db.BrandRegistries;
        public DbSet<BrandAsset> BrandAssets => db.BrandAssets;
    }
}
