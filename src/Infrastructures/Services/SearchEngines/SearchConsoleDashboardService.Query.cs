using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

public partial class SearchConsoleDashboardService
{
    /// <summary>
    /// Every live inventory URL with its latest index inspection by the engine (empty state
    /// fields when it was never inspected), its latest page measurement and whether an enabled
    /// redirect rule starts at its path. The derived redirect flags are stamped afterwards in memory.
    /// </summary>
    private IQueryable<SearchUrlStatusItem> BuildQuery(SearchEngine engine)
    {
        var statuses = _context.Set<SearchIndexStatus>().Where(s => !s.IsDeleted && s.Engine == engine);
        var pageMetrics = _context.Set<SearchMetricDaily>()
            .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == SearchMetricLevel.Page);
        var rules = _context.Set<UrlRedirect>().Where(r => !r.IsDeleted && r.IsEnabled);
        return from u in _context.Set<SearchUrl>().Where(u => !u.IsDeleted)
               join st in statuses on u.Id equals st.SearchUrlId into matched
               from s in matched.DefaultIfEmpty()
               let m = pageMetrics.Where(x => x.Url == u.Url).OrderByDescending(x => x.Date).FirstOrDefault()
               select new SearchUrlStatusItem
               {
                   Id = u.Id,
                   Url = u.Url ?? string.Empty,
                   Path = u.Path ?? string.Empty,
                   Group = u.Group,
                   EntityId = u.EntityId,
                   EntityName = u.EntityName ?? string.Empty,
                   SitemapLastmod = u.SitemapLastmod,
                   InSitemap = u.InSitemap,
                   Verdict = s != null ? s.Verdict : null,
                   CoverageState = s != null ? s.CoverageState : null,
                   IndexingState = s != null ? s.IndexingState : null,
                   RobotsTxtState = s != null ? s.RobotsTxtState : null,
                   PageFetchState = s != null ? s.PageFetchState : null,
                   LastCrawlTime = s != null ? s.LastCrawlTime : null,
                   CheckedAt = s != null ? s.CheckedAt : null,
                   GoogleCanonical = s != null ? s.GoogleCanonical : null,
                   UserCanonical = s != null ? s.UserCanonical : null,
                   CanonicalMatched = s == null || s.GoogleCanonical == null || s.UserCanonical == null
                       ? null
                       : s.GoogleCanonical == s.UserCanonical,
                   InSitemapPerEngine = s != null ? s.InSitemapPerEngine : null,
                   // The page changed after the engine last crawled it.
                   ChangedNotRecrawled = s != null && s.LastCrawlTime != null && u.SitemapLastmod != null
                       && u.SitemapLastmod > s.LastCrawlTime,
                   Checked = s != null && s.CheckedAt != null,
                   Clicks = m != null ? (int?)m.Clicks : null,
                   Impressions = m != null ? (int?)m.Impressions : null,
                   // A rule's FromPath has no trailing slash; the sitemap's path may have one.
                   HasRedirectRule = rules.Any(r => u.Path == r.FromPath || u.Path == r.FromPath + "/"),
                   // The engine saw a redirect when its coverage state names one.
                   RedirectPerEngine = s != null
                       ? s.CoverageState.Contains(RedirectWordVi) || s.CoverageState.Contains(RedirectWordEn)
                       : null
               };
    }
}
