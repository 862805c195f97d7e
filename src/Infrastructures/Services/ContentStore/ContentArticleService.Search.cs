/*
 * Searches content articles for a smart-table grid, applying optional filters from the request's
 * predicate object and then paging and sorting the results. The query reads without change
 * tracking and loads each article's Topic and Images. The filters are combined with AND. If the
 * request gives no sort, results are ordered by UpdatedTime, newest first.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public partial class ContentArticleService : IContentArticleService
{
    #region Search

    public async Task<SmartTableResult<ContentArticleItem>> Search(SmartTableParam param)
    {
        // AsSplitQuery loads Topic and Images through separate SQL queries instead of one joined
        // query.
        var query = _articleRepo.Query().AsNoTracking()
            .Include(a => a.Topic)
            .Include(a => a.Images)
            .AsSplitQuery();

        if (param?.Search?.PredicateObject != null)
        {
            // Each filter is read dynamically at runtime and applies only when its property is
            // non-null.
            dynamic filter = param.Search.PredicateObject;
            if (filter.Keyword != null)
            {
                // The keyword is trimmed and lowercased, so a whitespace-only keyword adds no
                // filter. Slug is not lowercased, so it matches only stored text that contains the
                // lowercased keyword.
                var keyword = ((string?)filter.Keyword ?? string.Empty).Trim().ToLower();
                if (keyword.Length > 0)
                {
                    query = query.Where(a =>
                        a.Title.ToLower().Contains(keyword) ||
                        a.Slug.Contains(keyword) ||
                        a.TopicCode.ToLower().Contains(keyword));
                }
            }
            if (filter.Status != null)
            {
                var status = (ContentArticleStatus)filter.Status!;
                query = query.Where(a => a.Status == status);
            }
            if (filter.CategoryL2 != null)
            {
                // The value is uppercased before an exact match, so " ab " matches a stored "AB".
                string categoryL2 = ((string?)filter.CategoryL2 ?? string.Empty).Trim().ToUpper();
                if (categoryL2.Length > 0)
                {
                    query = query.Where(a => a.CategoryL2 == categoryL2);
                }
            }
            if (filter.PageType != null)
            {
                var pageType = (ContentPageType)filter.PageType!;
                query = query.Where(a => a.PageType == pageType);
            }
            if (filter.WeekNo != null)
            {
                int weekNo = (int)filter.WeekNo!;
                // Articles without a Topic never match a week filter.
                query = query.Where(a => a.Topic != null && a.Topic.WeekNo == weekNo);
            }
            if (filter.DraftedBy != null)
            {
                string draftedBy = ((string?)filter.DraftedBy ?? string.Empty).Trim();
                if (draftedBy.Length > 0)
                {
                    query = query.Where(a => a.DraftedBy == draftedBy);
                }
            }
        }

        // A null request skips all filtering. A missing sort is written onto the caller's param
        // object.
        param = param ?? new SmartTableParam();
        if (param.Sort == null || string.IsNullOrWhiteSpace(param.Sort.Predicate))
        {
            param.Sort = new Sort { Predicate = "UpdatedTime", Reverse = true };
        }
        // ToItem maps each returned entity to its item.
        return await query.ToSmartTableResultAsync(param, a => a.ToItem());
    }

    #endregion
}
