/*
 * Serves read-only ad-group data to a paged grid, a detail view, a per-group ad list and a metrics
 * summary, using repositories of groups, ads, keywords and daily metrics. SearchAsync builds a
 * filtered query from a dynamic predicate object and pages it. It then enriches only the returned
 * page with child counts and parent names, querying by that page's ids. GetDetailAsync loads one
 * group with its campaign and account, reuses the child-count filler and reads action flags from
 * the platform adapter. The ad list and the summary both default to a 30-day window ending today
 * and validate it before reading metric rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsGroupService : IAdsGroupService
    {
        private readonly IRepository<AdsGroup> _repository;
        private readonly IRepository<AdsItem> _itemRepository;
        private readonly IRepository<AdsKeyword> _keywordRepository;
        private readonly IRepository<AdsMetricDaily> _metricRepository;
        /// <summary>
        /// Used only in GetDetailAsync, to look up the capabilities of the group's platform.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;

        public AdsGroupService(
            IRepository<AdsGroup> repository,
            IRepository<AdsItem> itemRepository,
            IRepository<AdsKeyword> keywordRepository,
            IRepository<AdsMetricDaily> metricRepository,
            IAdsPlatformAdapterFactory adapterFactory)
        {
            _repository = repository;
            _itemRepository = itemRepository;
            _keywordRepository = keywordRepository;
            _metricRepository = metricRepository;
            _adapterFactory = adapterFactory;
        }

        /// <summary>
        /// Soft-deleted groups are excluded up front. Each non-null predicate member adds another
        /// AND condition, so filters narrow the result together rather than offering alternatives.
        /// </summary>
        public async Task<SmartTableResult<AdsGroupItem>> SearchAsync(SmartTableParam param, CancellationToken cancellationToken = default)
        {
            var query = _repository.Query()
                .Where(x => !x.IsDeleted);

            if (param.Search?.PredicateObject != null)
            {
                // Members are resolved at runtime, so the (Guid), (int) and (string) casts below
                // throw on a value that cannot convert; such a value is not skipped.
                dynamic predicate = param.Search.PredicateObject;

                // Keyword — name / external id
                if (predicate.Keyword != null)
                {
                    // Trimming and lowercasing turn " Summer " into "summer", which matches a Name
                    // of "Summer Sale" because the Name is lowered too. ExternalId is compared as
                    // stored against the lowered keyword.
                    var keyword = ((string)predicate.Keyword).Trim().ToLower();
                    // A whitespace-only keyword trims to empty and adds no condition.
                    if (!string.IsNullOrEmpty(keyword))
                        query = query.Where(x =>
                            x.Name.ToLower().Contains(keyword) ||
                            (x.ExternalId != null && x.ExternalId.Contains(keyword)));
                }

                // Filter by parent campaign
                if (predicate.AdsCampaignId != null)
                {
                    // This can be combined with AdsCampaignIds below; a group must then satisfy
                    // both conditions.
                    Guid campaignId = (Guid)predicate.AdsCampaignId;
                    query = query.Where(x => x.AdsCampaignId == campaignId);
                }

                // A set (multiple campaigns)
                if (predicate.AdsCampaignIds is Newtonsoft.Json.Linq.JArray campaignArray && campaignArray.Count > 0)
                {
                    // Only a non-empty JArray reaches here; a value of any other type is ignored
                    // without error.
                    var campaignIds = campaignArray.ToObject<List<Guid>>() ?? new List<Guid>();
                    query = query.Where(x => campaignIds.Contains(x.AdsCampaignId));
                }

                // Filter by account
                if (predicate.AdsAccountId != null)
                {
                    int accountId = (int)predicate.AdsAccountId;
                    query = query.Where(x => x.AdsAccountId == accountId);
                }

                // Filter by platform
                if (predicate.Platform != null)
                {
                    // Platform, Status and SyncStatus are compared through their integer values,
                    // so the predicate carries numeric codes rather than enum names.
                    int platform = (int)predicate.Platform;
                    query = query.Where(x => (int)x.Platform == platform);
                }

                // Filter by group status
                if (predicate.Status != null)
                {
                    int status = (int)predicate.Status;
                    query = query.Where(x => (int)x.Status == status);
                }

                // Filter by sync status
                if (predicate.SyncStatus != null)
                {
                    int syncStatus = (int)predicate.SyncStatus;
                    query = query.Where(x => (int)x.SyncStatus == syncStatus);
                }
            }

            // Default sort by Name
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                // This writes the default back into the caller's param, so the caller sees Name
                // ascending afterwards.
                param.Sort = new Sort { Predicate = "Name", Reverse = false };
            }

            // Sorting, paging and mapping with ToItem happen here; the enrichment below touches
            // only the rows on this page.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            // Items are materialized once so both fillers modify the same objects that are
            // assigned back and returned.
            var items = result.Items.ToList();
            await FillChildCountsAsync(items, cancellationToken);
            await FillParentNamesAsync(items, cancellationToken);
            result.Items = items;

            return result;
        }

        /// <summary>
        /// Проставляет денорм-имена родителей (кампания и аккаунт) и стратегию биддинга кампании
        /// в элементы страницы — одним запросом по Id из текущей страницы грида.
        /// </summary>
        private async Task FillParentNamesAsync(List<AdsGroupItem> items, CancellationToken cancellationToken)
        {
            // An empty page returns early and sends no query.
            if (items == null || items.Count == 0)
                return;

            var ids = items.Select(x => x.Id).Distinct().ToList();
            // A single projection query fetches all names for the page. The null checks leave
            // names null when a group has no campaign or the campaign has no account.
            var rows = await _repository.Query()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    CampaignName = x.AdsCampaign != null ? x.AdsCampaign.Name : null,
                    BiddingStrategy = x.AdsCampaign != null ? x.AdsCampaign.BiddingStrategy : null,
                    AccountName = x.AdsCampaign != null && x.AdsCampaign.AdsAccount != null
                        ? x.AdsCampaign.AdsAccount.Name
                        : null
                })
                .ToListAsync(cancellationToken);

            var namesById = rows.ToDictionary(x => x.Id);
            foreach (var item in items)
            {
                // Items whose id is not among the returned rows keep their existing values.
                if (namesById.TryGetValue(item.Id, out var row))
                {
                    item.AdsCampaignName = row.CampaignName;
                    item.BiddingStrategy = row.BiddingStrategy;
                    item.AdsAccountName = row.AccountName;
                }
            }
        }

        public async Task<AdsGroupDetailItem> GetDetailAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // Campaign and account are eager-loaded so the detail fields can be read without more
            // queries. A missing or soft-deleted id yields null.
            var entity = await _repository.Query()
                .Include(x => x.AdsCampaign)
                    .ThenInclude(c => c.AdsAccount)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
                return null;

            var groupItem = entity.ToItem();
            // The single item is wrapped in a list so it can reuse the batch counter, which costs
            // two queries.
            await FillChildCountsAsync(new List<AdsGroupItem> { groupItem }, cancellationToken);

            var campaign = entity.AdsCampaign;
            var account = campaign?.AdsAccount;

            // Without a campaign, the campaign status falls back to Unknown. A group counts as
            // published when its ExternalId is not blank, and so does its campaign.
            var detail = new AdsGroupDetailItem
            {
                Group = groupItem,

                AdsCampaignId = entity.AdsCampaignId,
                AdsCampaignName = campaign?.Name,
                CampaignStatus = campaign?.Status ?? AdsEntityStatus.Unknown,
                CampaignStatusStr = EnumHelper.GetDescription(campaign?.Status ?? AdsEntityStatus.Unknown),

                AdsAccountId = entity.AdsAccountId,
                AdsAccountName = account?.Name,

                Platform = entity.Platform,
                PlatformStr = EnumHelper.GetDescription(entity.Platform),

                // Валюта: своя у группы берёт приоритет, иначе наследуем от аккаунта.
                CurrencyCode = entity.CurrencyCode ?? account?.CurrencyCode,
                IsManagerAccount = account?.IsManager ?? false,

                IsGroupPublished = !string.IsNullOrWhiteSpace(entity.ExternalId),
                IsCampaignPublished = !string.IsNullOrWhiteSpace(campaign?.ExternalId)
            };

            // Возможности адаптера: какие действия реально доступны для группы
            // этой платформы — читаем capabilities через фабрику по Platform группы.
            var caps = _adapterFactory.TryGetAdapter(entity.Platform)?.GetCapabilities();
            // When no adapter exists for the platform, caps is null and every capability flag is
            // false.
            detail.CanFetchAds = caps?.CanFetchAds ?? false;
            detail.CanFetchKeywords = caps?.CanFetchKeywords ?? false;
            detail.CanEditKeywords = caps?.CanEditKeywords ?? false;
            detail.SupportsNegativeKeywords = caps?.SupportsNegativeKeywords ?? false;
            detail.SupportsValidateOnly = caps?.SupportsValidateOnly ?? false;
            detail.CanChangeStatus = caps?.CanChangeStatus ?? false;

            return detail;
        }

        public async Task<List<AdsAdItem>> GetAdsAsync(
            Guid groupId,
            DateOnly? fromDate = null,
            DateOnly? toDate = null,
            CancellationToken cancellationToken = default)
        {
            // Ads are filtered by group and soft-delete only; the group's own deleted state is not
            // checked.
            var entities = await _itemRepository.Query()
                .Include(x => x.AdsGroup)
                .Include(x => x.AdsCreative)
                .Where(x => x.AdsGroupId == groupId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            // Sorting runs in memory after loading so that a culture-aware comparer can be used.
            // Null names and external ids sort as empty strings, and ExternalId breaks ties
            // between equal names.
            var items = entities
                .OrderBy(x => x.Name ?? string.Empty, StringComparer.CurrentCulture)
                .ThenBy(x => x.ExternalId ?? string.Empty, StringComparer.Ordinal)
                .Select(x => x.ToItem())
                .ToList();

            // When the group has no ads, the list returns before the date range is validated, so a
            // bad range does not throw here.
            if (items.Count == 0)
                return items;

            // Today comes from the server's local clock. Subtracting 29 days gives a 30-day window
            // that includes both end dates.
            var to = toDate ?? DateOnly.FromDateTime(DateTime.Today);
            var from = fromDate ?? to.AddDays(-29);
            AdsMetricFilter.EnsureValidRange(from, to);

            var ids = items.Select(x => x.Id).ToList();
            // Only item-level rows for this page's ads are read, inclusive of both bounds.
            var metrics = await _metricRepository.Query()
                .Where(x => x.Level == AdsMetricLevel.Item &&
                            ids.Contains(x.EntityId) &&
                            x.Date >= from &&
                            x.Date <= to &&
                            !x.IsDeleted)
                .ToListAsync(cancellationToken);

            var byEntity = AdsMetricAggregator.SummarizeByEntity(metrics, from, to);
            foreach (var item in items)
            {
                // Ads without metric rows keep whatever Metrics value ToItem gave them.
                if (byEntity.TryGetValue(item.Id, out var summary))
                    item.Metrics = summary;
            }

            return items;
        }

        /// <summary>
        /// Reads group-level metric rows for the window. It does not check whether the group exists
        /// or is deleted, and an empty row list is still passed to Summarize.
        /// </summary>
        public async Task<AdsMetricSummaryItem> GetSummaryAsync(
            Guid groupId,
            DateOnly? fromDate = null,
            DateOnly? toDate = null,
            CancellationToken cancellationToken = default)
        {
            var to = toDate ?? DateOnly.FromDateTime(DateTime.Today);
            var from = fromDate ?? to.AddDays(-29);
            AdsMetricFilter.EnsureValidRange(from, to);

            var metrics = await _metricRepository.Query()
                .Where(x => x.Level == AdsMetricLevel.Group &&
                            x.EntityId == groupId &&
                            x.Date >= from &&
                            x.Date <= to &&
                            !x.IsDeleted)
                .OrderBy(x => x.Date)
                .ToListAsync(cancellationToken);

            // Rows are ordered by date before aggregation.
            return AdsMetricAggregator.Summarize(metrics, from, to);
        }

        /// <summary>
        /// Проставляет денорм-счётчики дочерних AdCount (объявления) и KeywordCount / NegativeKeywordCount
        /// (ключевой план).
        /// </summary>
        public async Task FillChildCountsAsync(List<AdsGroupItem> items, CancellationToken cancellationToken = default)
        {
            if (items == null || items.Count == 0)
                return;

            // Duplicate ids are removed so the Contains lists stay minimal.
            var ids = items.Select(x => x.Id).Distinct().ToList();

            // Количество объявлений (не удалённых) по каждой группе — для AdCount.
            var adCounts = await _itemRepository.Query()
                .Where(x => ids.Contains(x.AdsGroupId) && !x.IsDeleted)
                .GroupBy(x => x.AdsGroupId)
                .Select(g => new { AdsGroupId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            var countsById = adCounts.ToDictionary(x => x.AdsGroupId, x => x.Count);

            // Keywords / NegativeKeywords by group id + negative flag in one query (AdsGroupId set,
            // not deleted); split into positive and negative counts client-side.
            var keywordCounts = await _keywordRepository.Query()
                .Where(x => x.AdsGroupId != null && ids.Contains(x.AdsGroupId.Value) && !x.IsDeleted)
                .GroupBy(x => new { AdsGroupId = x.AdsGroupId!.Value, x.IsNegative })
                .Select(g => new { g.Key.AdsGroupId, g.Key.IsNegative, Count = g.Count() })
                .ToListAsync(cancellationToken);

            // Because the rows are grouped by group and flag, each dictionary has at most one
            // entry per group. For example, 5 positive and 2 negative keywords in a group give
            // KeywordCount 5 and NegativeKeywordCount 2.
            var positiveCounts = keywordCounts
                .Where(x => !x.IsNegative)
                .ToDictionary(x => x.AdsGroupId, x => x.Count);

            var negativeCounts = keywordCounts
                .Where(x => x.IsNegative)
                .ToDictionary(x => x.AdsGroupId, x => x.Count);

            foreach (var item in items)
            {
                // Groups missing from a dictionary get 0, so every count is overwritten, never
                // left stale.
                item.AdCount = countsById.TryGetValue(item.Id, out var adCount) ? adCount : 0;
                item.KeywordCount = positiveCounts.TryGetValue(item.Id, out var positive) ? positive : 0;
                item.NegativeKeywordCount = negativeCounts.TryGetValue(item.Id, out var negative) ? negative : 0;
            }
        }
    }
}
