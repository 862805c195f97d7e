using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

public partial class SearchConsoleDashboardService
{
    /// <summary>
    /// Every live inventory URL with its latest index inspection by the engine (empty state
    /// fields when it was never inspected). Redirect flags are stamped afterwards in memory.
    /// </summary>
    private IQueryable<SearchUrlStatusItem> BuildQuery(SearchEngine engine)
    {
        var statuses = _context.Set<SearchIndexStatus>().Where(s => !s.IsDeleted && s.Engine == engine);
        return from u in _context.Set<SearchUrl>().Where(u => !u.IsDeleted)
               join st in statuses on u.Id equals st.SearchUrlId into matched
               from s in matched.DefaultIfEmpty()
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
                   Checked = s != null && s.CheckedAt != null
               };
    }
}
