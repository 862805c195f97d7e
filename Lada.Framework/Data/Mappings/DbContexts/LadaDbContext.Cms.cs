/*
 * Adds the CMS, search engine, internal news and CRM tables to the partial LadaDbContext, with a
 * blank line between areas. Because every set shares one context, entities from different areas
 * can be changed together and written in a single SaveChanges call.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Domains.SearchEngines;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// CMS (public site pages, SEO addresses, redirects, scripts, goods category configs), search
/// engines, internal news and CRM (customers and what hangs on them).
/// </summary>
public partial class LadaDbContext
{
    public DbSet<UrlRecord> UrlRecords { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<Post> Posts { get; set; }
    /// <summary>
    /// The post-tag and post-category link types have their own sets, so links can be queried or
    /// added without loading posts; the product links below follow the same pattern.
    /// </summary>
    public DbSet<PostTag> PostTags { get; set; }
    public DbSet<PostCategory> PostCategories { get; set; }
    public DbSet<Faq> Faqs { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<ProductTag> ProductTags { get; set; }
    public DbSet<ProductCategory> ProductCategories { get; set; }
    public DbSet<ProductBlock> ProductBlocks { get; set; }
    public DbSet<Topic> Topics { get; set; }
    public DbSet<TopicBlock> TopicBlocks { get; set; }
    public DbSet<TopicPreviewLink> TopicPreviewLinks { get; set; }
    public DbSet<ScriptConfig> ScriptConfigs { get; set; }
    public DbSet<UrlRedirect> UrlRedirects { get; set; }
    public DbSet<GoodsCategoryConfig> GoodsCategoryConfigs { get; set; }
    public DbSet<GoodsCategoryAttribute> GoodsCategoryAttributes { get; set; }
    public DbSet<GoodsAttributeOption> GoodsAttributeOptions { get; set; }

    public DbSet<SearchUrl> SearchUrls { get; set; }
    public DbSet<SearchUrlNotification> SearchUrlNotifications { get; set; }
    public DbSet<SearchEngineApiLog> SearchEngineApiLogs { get; set; }
    /// <summary>
    /// Current index status and its history are separate sets, each with its own table by
    /// convention.
    /// </summary>
    public DbSet<SearchIndexStatus> SearchIndexStatuses { get; set; }
    public DbSet<SearchIndexStatusHistory> SearchIndexStatusHistories { get; set; }
    public DbSet<SearchMetricDaily> SearchMetricDailies { get; set; }
    public DbSet<SearchSitemapStatus> SearchSitemapStatuses { get; set; }
    public DbSet<BotVisitDaily> BotVisitDailies { get; set; }

    /// <summary>
    /// Internal news starts here; read marks have their own set, so counting or writing them does
    /// not load the posts.
    /// </summary>
    public DbSet<InternalNewsPost> InternalNewsPosts { get; set; }
    public DbSet<InternalNewsAudience> InternalNewsAudiences { get; set; }
    public DbSet<InternalNewsBlock> InternalNewsBlocks { get; set; }
    public DbSet<InternalNewsRead> InternalNewsReads { get; set; }
    public DbSet<InternalNewsFile> InternalNewsFiles { get; set; }

    /// <summary>
    /// CRM sets from the Crm namespace start here, customers first, then the types kept beside
    /// them.
    /// </summary>
    public DbSet<Customer> Customers { get; set; }
    public DbSet<CustomerAddress> CustomerAddresses { get; set; }
    public DbSet<CustomerBankAccount> CustomerBankAccounts { get; set; }
    public DbSet<CustomerCoManager> CustomerCoManagers { get; set; }
    public DbSet<CustomerComplaint> CustomerComplaints { get; set; }
    public DbSet<CustomerComplaintImage> CustomerComplaintImages { get; set; }
    public DbSet<CustomerManagerChangeRequest> CustomerManagerChangeRequests { get; set; }
    public DbSet<Lead> Leads { get; set; }
    public DbSet<CallLog> CallLogs { get; set; }
    /// <summary>
    /// VatInfos sits with CRM here, while VatInvoices is declared with the finance sets.
    /// </summary>
    public DbSet<VatInfo> VatInfos { get; set; }
}
