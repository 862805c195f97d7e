/*
 * Keeps ad campaigns as local drafts together with their ad groups, ads and targeting, and lets
 * callers list, view, save and soft-delete them. SearchAsync filters campaigns that are not
 * deleted. It then either sorts the whole filtered set by a metric in SQL before paging, or pages
 * by entity fields. In both cases it attaches campaign-level daily metrics only for the ids on the
 * returned page. CreateOrUpdateAsync validates the model and writes the campaign, then calls
 * SaveGroupsAsync, which calls SaveGroupCreativesAsync and SaveTargetingAsync for each group; each
 * step reports failure as a returned result, with null meaning success. Dropping a group or ad, or
 * deleting a campaign, is refused when that record has a non-empty ExternalId, and edited Synced
 * campaigns and groups with an ExternalId become OutOfSync.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsCampaignService : IAdsCampaignService
    {
        /// <summary>
        /// _repository holds campaigns, and each other repository holds one related entity type.
        /// Reads filter on !IsDeleted, and writes go through InsertAsync or UpdateAsync, so
        /// deletion here is always a soft delete.
        /// </summary>
        private readonly IRepository<AdsCampaign> _repository;
        private readonly IRepository<AdsGroup> _groupRepository;
        private readonly IRepository<AdsItem> _itemRepository;
        private readonly IRepository<AdsTargeting> _targetingRepository;
        private readonly IRepository<AdsCreative> _creativeRepository;
        private readonly IRepository<AdsAccount> _accountRepository;
        private readonly IRepository<AdsMetricDaily> _metricRepository;
        /// <summary>
        /// These three collaborators are used only by GetDetailAsync, for the metric summary, the
        /// group child counts and the platform capability flags.
        /// </summary>
        private readonly IAdsMetricService _metricService;
        private readonly IAdsGroupService _groupService;
        private readonly IAdsPlatformAdapterFactory _adapterFactory;

        public AdsCampaignService(
            IRepository<AdsCampaign> repository,
            IRepository<AdsGroup> groupRepository,
            IRepository<AdsItem> itemRepository,
            IRepository<AdsTargeting> targetingRepository,
            IRepository<AdsCreative> creativeRepository,
            IRepository<AdsAccount> accountRepository,
            IRepository<AdsMetricDaily> metricRepository,
            IAdsMetricService metricService,
            IAdsGroupService groupService,
            IAdsPlatformAdapterFactory adapterFactory)
        {
            _repository = repository;
            _groupRepository = groupRepository;
            _itemRepository = itemRepository;
            _targetingRepository = targetingRepository;
            _creativeRepository = creativeRepository;
            _accountRepository = accountRepository;
            _metricRepository = metricRepository;
            _metricService = metricService;
            _groupService = groupService;
            _adapterFactory = adapterFactory;
        }

        /// <summary>
        /// Filters come from a dynamic predicate object, and sorting comes from param.Sort. Metrics
        /// are attached only when both FromDate and ToDate are given. If exactly one of them is
        /// given, AttachMetricsAsync throws after the page has been loaded.
        /// </summary>
        public async Task<SmartTableResult<AdsCampaignItem>> SearchAsync(SmartTableParam param)
        {
            var query = _repository.Query()
                .Include(x => x.AdsAccount)
                .Include(x => x.Groups)
                .Where(x => !x.IsDeleted);

            DateOnly? fromDate = null;
            DateOnly? toDate = null;
            AdsCampaignMetricSortField? requestedMetricSort = null;

            if (param.Search?.PredicateObject != null)
            {
                // Members of the dynamic predicate are resolved at runtime. An absent member, or a
                // value the int or string cast can't convert, throws here rather than being
                // ignored.
                dynamic predicate = param.Search.PredicateObject;

                if (predicate.Keyword != null)
                {
                    // The keyword is trimmed and lowercased once. If it is empty after trimming,
                    // it adds no filter, so a keyword of only spaces matches every campaign.
                    var keyword = ((string)predicate.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                        query = query.Where(x => x.Name.ToLower().Contains(keyword)
                                                 || x.ExternalId != null && x.ExternalId.Contains(keyword));
                }
                if (predicate.AdsAccountId != null)
                {
                    var accountId = (int)predicate.AdsAccountId;
                    query = query.Where(x => x.AdsAccountId == accountId);
                }
                if (predicate.AdsConnectionId != null)
                {
                    var connectionId = (int)predicate.AdsConnectionId;
                    query = query.Where(x => x.AdsConnectionId == connectionId);
                }
                if (predicate.Platform != null)
                {
                    var platform = (int)predicate.Platform;
                    // Enum columns are compared as ints, so the predicate carries the numeric enum
                    // values rather than their names.
                    query = query.Where(x => (int)x.Platform == platform);
                }
                if (predicate.Status != null)
                {
                    var status = (int)predicate.Status;
                    query = query.Where(x => (int)x.Status == status);
                }
                if (predicate.SyncStatus != null)
                {
                    var syncStatus = (int)predicate.SyncStatus;
                    query = query.Where(x => (int)x.SyncStatus == syncStatus);
                }
                if (predicate.Objective != null)
                {
                    var objective = (int)predicate.Objective;
                    query = query.Where(x => (int)x.Objective == objective);
                }
                // Both dates are parsed even when no metric sort is requested, because
                // AttachMetricsAsync uses them to decide whether to load metrics at all.
                fromDate = ParseFilterDate(predicate.FromDate, "FromDate");
                toDate = ParseFilterDate(predicate.ToDate, "ToDate");
            }

            // A value here means the requested sort column is a metric rather than an entity
            // field.
            requestedMetricSort = AdsCampaignSort.MetricField(param.Sort?.Predicate);

            // Sắp theo số liệu phải xảy ra trên toàn bộ dữ liệu khớp bộ lọc — không được
            // sắp trang nhỏ rồi cộng số liệu vào.
            if (requestedMetricSort.HasValue && fromDate.HasValue && toDate.HasValue)
            {
                // Metric sorting is taken only when both dates are present. Without both, the
                // request falls through to entity sorting below, with the sort rewritten by
                // EntitySort.
                return await SearchByMetricSortAsync(
                    query,
                    param,
                    requestedMetricSort.Value,
                    param.Sort!.Reverse,
                    fromDate.Value,
                    toDate.Value);
            }

            // param.Sort is replaced by AdsCampaignSort.EntitySort before the generic paging runs,
            // so the generic paging never receives the metric sort field.
            param.Sort = AdsCampaignSort.EntitySort(param.Sort);
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            // Metrics are loaded after paging and only for this page's campaigns, so the page
            // order is unaffected by the metrics.
            await AttachMetricsAsync(result.Items, fromDate, toDate);

            return result;
        }

        /// <summary>
        /// Sắp trang chiến dịch theo một chỉ số (VD: ROAS cao nhất trước).
        /// Gom số liệu SQL trước, phân trang sau — số liệu luôn thuộc đúng chiến dịch hiển thị trên trang đó.
        /// </summary>
        private async Task<SmartTableResult<AdsCampaignItem>> SearchByMetricSortAsync(
            IQueryable<AdsCampaign> query,
            SmartTableParam param,
            AdsCampaignMetricSortField field,
            bool reverse,
            DateOnly from,
            DateOnly to)
        {
            // If no pagination was sent, a local Pagination is used and param is left unchanged. A
            // page index of 0 or less becomes 1, and a page size of 0 or less becomes 15.
            var pagination = param.Pagination ?? new Pagination();
            if (pagination.PageIndex <= 0)
                pagination.PageIndex = 1;
            if (pagination.PageSize <= 0)
                pagination.PageSize = 15;

            // The range is checked here because this path can be reached without
            // AttachMetricsAsync running its own check first.
            AdsMetricFilter.EnsureValidRange(from, to);

            // The total is counted on the filtered query before ordering, so it counts matching
            // campaigns whether or not they have any metric rows.
            var totalRecord = await query.CountAsync();

            // Số liệu cấp chiến dịch trong khoảng ngày đã lọc.
            var metricQuery = _metricRepository.Query()
                .Where(x => x.Level == AdsMetricLevel.Campaign && x.Date >= from && x.Date <= to && !x.IsDeleted);

            // Cắt đúng trang — Skip/Take chạy trên SQL, không kéo cả bảng chiến dịch về.
            var pageEntities = await AdsCampaignSort
                .OrderByMetric(query, metricQuery, field, reverse)
                .Skip(pagination.Start)
                .Take(pagination.PageSize)
                .ToListAsync();

            // The page is mapped to items before metrics are attached, and AttachMetricsAsync then
            // fills Metrics on these same item objects.
            var items = pageEntities.Select(x => x.ToItem()).ToList();
            await AttachMetricsAsync(items, from, to);

            // NumberOfPages rounds up. For example, 31 campaigns with a page size of 15 gives
            // Ceiling(2.07) = 3, and 0 campaigns gives 0 pages.
            return new SmartTableResult<AdsCampaignItem>
            {
                Items = items,
                TotalRecord = totalRecord,
                NumberOfPages = (int)Math.Ceiling(totalRecord / (double)pagination.PageSize)
            };
        }

        /// <summary>
        /// Gắn số liệu (trong khoảng ngày đã lọc) cho các chiến dịch của một trang.
        /// Chỉ lấy đúng id của trang đó theo chiến dịch và ngày.
        /// </summary>
        private async Task AttachMetricsAsync(IEnumerable<AdsCampaignItem> pageItems, DateOnly? fromDate, DateOnly? toDate)
        {
            // No dates at all means no metrics are loaded and items keep whatever Metrics value
            // ToItem gave them. A single date is treated as an error just below.
            if (!fromDate.HasValue && !toDate.HasValue)
                return;

            // An IList is reused as-is, so the Metrics assignments below land on the caller's own
            // objects.
            var items = pageItems as IList<AdsCampaignItem> ?? pageItems.ToList();
            if (!fromDate.HasValue || !toDate.HasValue)
                throw new ArgumentException("Phải truyền cả FromDate và ToDate khi lọc số liệu chiến dịch.");

            var from = fromDate.Value;
            var to = toDate.Value;
            AdsMetricFilter.EnsureValidRange(from, to);

            // The range is validated before this empty-page check, so a bad range still throws
            // when the page is empty.
            if (items.Count == 0)
                return;

            var ids = items.Select(x => x.Id).ToList();
            // Only campaign-level rows for this page's ids within the inclusive date range are
            // loaded. ids.Contains becomes an SQL IN list.
            var metrics = await _metricRepository.Query()
                .Where(x => x.Level == AdsMetricLevel.Campaign && ids.Contains(x.EntityId) && x.Date >= from && x.Date <= to && !x.IsDeleted)
                .ToListAsync();

            var summary = AdsMetricAggregator.SummarizeByEntity(metrics, from, to);

            foreach (var item in items)
            {
                // A campaign with no metric rows in the range is missing from the summary, so its
                // Metrics is left untouched.
                if (summary.TryGetValue(item.Id, out var value))
                    item.Metrics = AdsCampaignMetricsItem.FromSummary(value);
            }
        }

        /// <summary>
        /// Bộ lọc ngày bắt buộc dạng yyyy-MM-dd (ISO, không phụ thuộc kiểu culture).
        /// </summary>
        private static DateOnly? ParseFilterDate(object value, string fieldName)
        {
            // null, or a value that is blank after conversion, means no filter. Anything else must
            // match the pattern exactly, or the method throws with the field name in the message.
            if (value == null)
                return null;

            // The value is converted with the invariant culture, so the same input gives the same
            // string on any server culture.
            var raw = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            if (DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;

            throw new ArgumentException($"{fieldName} phải có dạng yyyy-MM-dd.");
        }

        /// <summary>
        /// Returns null when the campaign is missing or soft-deleted. It loads the account and the
        /// account's connection, so callers can reach connection data without another query.
        /// </summary>
        public Task<AdsCampaign> GetEntityAsync(Guid id)
        {
            return _repository.Query()
                .Include(x => x.AdsAccount)
                .ThenInclude(a => a.AdsConnection)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        }

        public async Task<AdsCampaignDetailItem> GetDetailAsync(Guid id, DateOnly? fromDate = null, DateOnly? toDate = null)
        {
            // Returns null, rather than throwing, for a missing or soft-deleted campaign.
            var entity = await _repository.Query()
                .Include(x => x.AdsAccount)
                .Include(x => x.Groups)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (entity == null)
                return null;

            // Mặc định lấy 30 ngày gần nhất.
            var to = toDate ?? DateOnly.FromDateTime(DateTime.Today);
            // Both ends of the range are inclusive, so AddDays(-29) gives 30 days. For example,
            // when toDate is omitted, the range runs from today minus 29 days through today.
            var from = fromDate ?? to.AddDays(-29);

            // Groups are queried again with their own !IsDeleted filter and ordered by Name,
            // instead of using the Groups navigation loaded above.
            var groups = await _groupRepository.Query()
                .Where(x => x.AdsCampaignId == id && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var groupItems = groups.Select(x => x.ToItem()).ToList();
            // Group items are handed to _groupService.FillChildCountsAsync before they are placed
            // in the detail.
            await _groupService.FillChildCountsAsync(groupItems);

            var summary = await _metricService.GetSummaryAsync(AdsMetricLevel.Campaign, id, from, to);

            var detail = new AdsCampaignDetailItem
            {
                Campaign = entity.ToItem(),
                Groups = groupItems,
                Summary = summary
            };

            // TryGetAdapter can return null for a platform with no adapter. In that case all four
            // capability flags fall back to false.
            var capabilities = _adapterFactory.TryGetAdapter(entity.Platform)?.GetCapabilities();
            detail.CanFetchKeywords = capabilities?.CanFetchKeywords ?? false;
            detail.CanEditKeywords = capabilities?.CanEditKeywords ?? false;
            detail.SupportsNegativeKeywords = capabilities?.SupportsNegativeKeywords ?? false;
            detail.SupportsCampaignLevelNegativeKeywords = capabilities?.SupportsCampaignLevelNegativeKeywords ?? false;

            return detail;
        }

        /// <summary>
        /// Validation failures return a Failed result with a message instead of throwing. On
        /// success, Id holds the saved campaign's id.
        /// </summary>
        public async Task<BaseResultWithKey<Guid>> CreateOrUpdateAsync(AdsCampaignModel model, int userId, string userName)
        {
            if (string.IsNullOrWhiteSpace(model.Name))
                return FailedWithKey("Tên chiến dịch không được để trống.");

            if (model.BudgetAmount <= 0)
                return FailedWithKey("Ngân sách phải lớn hơn 0.");

            // The order is checked only when both dates are set. Equal start and end dates are
            // accepted.
            if (model.StartDate != null && model.EndDate != null && model.StartDate > model.EndDate)
                return FailedWithKey("Ngày bắt đầu phải trước ngày kết thúc.");

            var account = await _accountRepository.Query()
                .Include(x => x.AdsConnection)
                .FirstOrDefaultAsync(x => x.Id == model.AdsAccountId && !x.IsDeleted);

            if (account == null)
                return FailedWithKey("Không tìm thấy tài khoản quảng cáo.");

            // Manager accounts are rejected because, per the message, they cannot run ads
            // directly.
            if (account.IsManager)
                return FailedWithKey("Tài khoản quản lý (MCC) không chạy quảng cáo trực tiếp được. Hãy chọn tài khoản quảng cáo con.");

            // This one timestamp is passed down to groups, ads and targeting, so every row written
            // by a single save gets the same UpdatedTime.
            var now = DateTimeOffset.Now;
            // Guid.Empty in model.Id selects create. Any other id must match an existing campaign
            // that is not deleted.
            var isNew = model.Id == Guid.Empty;

            AdsCampaign campaign;
            if (isNew)
            {
                campaign = new AdsCampaign
                {
                    Id = Guid.NewGuid(),
                    Status = AdsEntityStatus.Draft,
                    SyncStatus = AdsSyncStatus.NotSynced,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
            }
            else
            {
                campaign = await _repository.Query().FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
                if (campaign == null)
                    return FailedWithKey("Không tìm thấy chiến dịch cần cập nhật.");

                // A campaign that is currently Syncing cannot be edited until its push result
                // arrives.
                if (campaign.SyncStatus == AdsSyncStatus.Syncing)
                    return FailedWithKey("Chiến dịch đang được đẩy lên nền tảng nên chưa sửa được. Hãy đợi kết quả.");

                // Once the campaign has an ExternalId, its account is fixed. Before that, the
                // account can change, and platform, connection and currency follow the new account
                // below.
                if (campaign.AdsAccountId != model.AdsAccountId && !string.IsNullOrEmpty(campaign.ExternalId))
                    return FailedWithKey("Chiến dịch đã có trên nền tảng nên không đổi được tài khoản quảng cáo.");

                // This check runs before anything is written through the repositories. Without it,
                // the same rejection in SaveGroupsAsync would only happen after the campaign and
                // earlier groups had already been saved.
                var requestedGroupIds = model.Groups.Select(x => x.Id).ToList();
                var pushedRemovedGroup = await _groupRepository.Query()
                    .FirstOrDefaultAsync(x => x.AdsCampaignId == campaign.Id && !x.IsDeleted
                                              && !string.IsNullOrEmpty(x.ExternalId) && !requestedGroupIds.Contains(x.Id));
                if (pushedRemovedGroup != null)
                    return FailedWithKey(
                        $"Nhóm \"{pushedRemovedGroup.Name}\" đã có trên nền tảng nên không xoá được từ đây. Hãy tạm dừng hoặc xoá nhóm trên nền tảng trước.");
            }

            campaign.AdsAccountId = account.Id;
            campaign.AdsConnectionId = account.AdsConnectionId;
            campaign.Platform = account.Platform;
            campaign.Name = model.Name.Trim();
            campaign.Objective = model.Objective;
            campaign.BudgetType = model.BudgetType;
            campaign.BudgetAmount = model.BudgetAmount;
            // Tiền tệ luôn bám theo tài khoản quảng cáo — chiến dịch không đặt tiền tệ riêng.
            campaign.CurrencyCode = account.CurrencyCode;
            campaign.StartDate = model.StartDate;
            campaign.EndDate = model.EndDate;
            campaign.UpdatedTime = now;
            campaign.UpdatedBy = userId;
            campaign.UpdatedByUserName = userName;

            // Chiến dịch đã có trên nền tảng mà bị sửa (offline hay không) → đánh dấu lệch
            // để người dùng đẩy sửa lên khi kết nối lại. An toàn hơn việc âm thầm ghi đè API.
            if (!isNew && !string.IsNullOrEmpty(campaign.ExternalId) && campaign.SyncStatus == AdsSyncStatus.Synced)
            {
                // Only Synced campaigns with an ExternalId are flagged. NotSynced, Syncing or
                // already OutOfSync states are left as they are. The detail JSON is an array with
                // one field entry.
                campaign.SyncStatus = AdsSyncStatus.OutOfSync;
                campaign.OutOfSyncDetailJson = JsonConvert.SerializeObject(new[]
                {
                    new { Field = "Nội dung chiến dịch", LocalValue = "Vừa sửa trong LADA", RemoteValue = "Chưa đẩy lên" }
                });
            }

            if (isNew)
                await _repository.InsertAsync(campaign);
            else
                await _repository.UpdateAsync(campaign);

            // The campaign is already written at this point. A failure returned from the group
            // save is passed on as the result, but the campaign write is not undone here.
            var groupResult = await SaveGroupsAsync(campaign, account, model.Groups, userId, userName, now);
            if (groupResult != null)
                return groupResult;

            return new BaseResultWithKey<Guid>
            {
                Result = Lada.Framework.DTO.Result.Success,
                Message = isNew ? "Đã lưu chiến dịch nháp. Chiến dịch chưa được đẩy lên nền tảng." : "Đã cập nhật chiến dịch nháp.",
                Id = campaign.Id
            };
        }

        /// <summary>
        /// Lưu nhóm quảng cáo + quảng cáo + targeting theo dạng diff: bản ghi đã có thì cập nhật,
        /// bản ghi chưa có thì thêm, bản ghi bị bỏ đi thì xoá mềm.
        /// Trả về kết quả lỗi, hoặc null nếu thành công.
        /// </summary>
        private async Task<BaseResultWithKey<Guid>> SaveGroupsAsync(
            AdsCampaign campaign,
            AdsAccount account,
            List<AdsGroupModel> models,
            int userId,
            string userName,
            DateTimeOffset now)
        {
            // Only this campaign's groups that are not deleted can be matched by id. An id
            // belonging to another campaign, or to a deleted group, fails at the lookup below.
            var existingGroups = await _groupRepository.Query()
                .Where(x => x.AdsCampaignId == campaign.Id && !x.IsDeleted)
                .ToListAsync();

            var keptGroupIds = new List<Guid>();

            foreach (var groupModel in models)
            {
                if (string.IsNullOrWhiteSpace(groupModel.Name))
                    return FailedWithKey("Tên nhóm quảng cáo không được để trống.");

                var isNewGroup = groupModel.Id == Guid.Empty;
                var group = isNewGroup ? null : existingGroups.FirstOrDefault(x => x.Id == groupModel.Id);
                // A non-empty id that isn't among the existing groups is an error rather than a
                // silent insert.
                if (!isNewGroup && group == null)
                    return FailedWithKey($"Không tìm thấy nhóm quảng cáo \"{groupModel.Name}\" cần cập nhật.");

                if (group == null)
                {
                    group = new AdsGroup
                    {
                        Id = Guid.NewGuid(),
                        AdsCampaignId = campaign.Id,
                        Status = AdsEntityStatus.Draft,
                        SyncStatus = AdsSyncStatus.NotSynced,
                        CreatedTime = now,
                        CreatedBy = userId,
                        CreatedByUserName = userName
                    };
                }

                group.AdsAccountId = account.Id;
                group.Platform = account.Platform;
                group.Name = groupModel.Name.Trim();
                group.CpcBid = groupModel.CpcBid;
                // Tiền tệ luôn bám theo tài khoản quảng cáo — nhóm không đặt tiền tệ riêng.
                group.CurrencyCode = account.CurrencyCode;
                // The group type and, further down, the ad type are fixed values and are not taken
                // from the model.
                group.GroupType = "SEARCH_STANDARD";
                group.UpdatedTime = now;
                group.UpdatedBy = userId;
                group.UpdatedByUserName = userName;

                // Any save of a Synced group that has an ExternalId flags it OutOfSync, even if no
                // field value actually changed.
                if (!string.IsNullOrEmpty(group.ExternalId) && group.SyncStatus == AdsSyncStatus.Synced)
                    group.SyncStatus = AdsSyncStatus.OutOfSync;

                // For a new group both conditions are true, and for a matched existing group both
                // are false, so this chooses Insert versus Update.
                if (isNewGroup || existingGroups.All(x => x.Id != group.Id))
                    await _groupRepository.InsertAsync(group);
                else
                    await _groupRepository.UpdateAsync(group);

                // Each group is recorded as kept before its ads and targeting are saved. Groups
                // left out of this list are handled in the removal loop.
                keptGroupIds.Add(group.Id);

                // A failure here returns at once. Groups processed earlier in this loop stay
                // written, and the removal loop never runs.
                var itemResult = await SaveGroupCreativesAsync(campaign, account, group, groupModel.CreativeIds, userId, userName, now);
                if (itemResult != null)
                    return itemResult;

                // A null Targeting in the model soft-deletes the group's existing targeting rather
                // than keeping it.
                await SaveTargetingAsync(group, groupModel.Targeting, account.Platform, userId, userName, now);
            }

            // Nhóm bị bỏ đi khỏi chiến dịch: chỉ xoá được ở LADA khi chưa đẩy lên nền tảng
            // (đã có thì phải tạm dừng/xoá trên nền tảng trước, kẻo quảng cáo vẫn chạy và vẫn tiêu tiền).
            foreach (var removedGroup in existingGroups.Where(x => !keptGroupIds.Contains(x.Id)))
            {
                // Removal is refused for a group with an ExternalId. For a draft group, its ads
                // and then its targeting are soft-deleted before the group itself.
                if (!string.IsNullOrEmpty(removedGroup.ExternalId))
                    return FailedWithKey(
                        $"Nhóm \"{removedGroup.Name}\" đã có trên nền tảng nên không xoá được từ đây. Hãy tạm dừng hoặc xoá nhóm trên nền tảng trước.");

                var removedGroupItems = await _itemRepository.Query()
                    .Where(x => x.AdsGroupId == removedGroup.Id && !x.IsDeleted)
                    .ToListAsync();
                foreach (var removedGroupItem in removedGroupItems)
                {
                    removedGroupItem.IsDeleted = true;
                    removedGroupItem.UpdatedTime = now;
                    removedGroupItem.UpdatedBy = userId;
                    removedGroupItem.UpdatedByUserName = userName;
                    await _itemRepository.UpdateAsync(removedGroupItem);
                }

                // Passing a null model soft-deletes the targeting of the removed group, if it has
                // one.
                await SaveTargetingAsync(removedGroup, null, removedGroup.Platform, userId, userName, now);

                removedGroup.IsDeleted = true;
                removedGroup.UpdatedTime = now;
                removedGroup.UpdatedBy = userId;
                removedGroup.UpdatedByUserName = userName;
                await _groupRepository.UpdateAsync(removedGroup);
            }

            return null;
        }

        /// <summary>
        /// Lưu các quảng cáo của một nhóm đúng theo <c>CreativeIds</c> (mỗi quảng cáo lấy RSA
        /// từ một mẫu quảng cáo). Cùng nguyên tắc diff như nhóm/target:
        /// mẫu nào đã có thì cập nhật tên chạy theo, mẫu mới thì thêm, mẫu bị bỏ đi thì xoá
        /// mềm — riêng quảng cáo đã có trên nền tảng thì từ chối xoá.
        /// </summary>
        private async Task<BaseResultWithKey<Guid>> SaveGroupCreativesAsync(
            AdsCampaign campaign,
            AdsAccount account,
            AdsGroup group,
            List<Guid> creativeIds,
            int userId,
            string userName,
            DateTimeOffset now)
        {
            // Empty ids and duplicates are dropped. For example, [A, A, Guid.Empty] becomes [A],
            // so each template maps to at most one ad per group.
            var distinctIds = creativeIds
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();

            var creatives = await _creativeRepository.Query()
                .Where(x => distinctIds.Contains(x.Id) && !x.IsDeleted)
                .ToListAsync();

            // Any id that doesn't exist or is soft-deleted fails the whole group. The message does
            // not name the missing id.
            var missing = distinctIds.Where(id => creatives.All(c => c.Id != id)).ToList();
            if (missing.Count > 0)
                return FailedWithKey($"Nhóm \"{group.Name}\" tham chiếu mẫu quảng cáo không tồn tại.");

            var existingItems = await _itemRepository.Query()
                .Where(x => x.AdsGroupId == group.Id && !x.IsDeleted)
                .ToListAsync();

            foreach (var creative in creatives)
            {
                // Ads are matched to templates by AdsCreativeId, so an existing ad is updated in
                // place and keeps its id and sync state.
                var item = existingItems.FirstOrDefault(x => x.AdsCreativeId == creative.Id);
                var isNew = item == null;

                if (item == null)
                    item = new AdsItem
                    {
                        Id = Guid.NewGuid(),
                        AdsGroupId = group.Id,
                        AdsCreativeId = creative.Id,
                        Status = AdsEntityStatus.Draft,
                        SyncStatus = AdsSyncStatus.NotSynced,
                        CreatedTime = now,
                        CreatedBy = userId,
                        CreatedByUserName = userName
                    };

                item.AdsCampaignId = campaign.Id;
                item.AdsAccountId = account.Id;
                item.Platform = account.Platform;
                // The ad name is copied from the template on every save, so renaming a template
                // renames its ads the next time the group is saved.
                item.Name = creative.Name;
                item.AdType = "RESPONSIVE_SEARCH_AD";
                item.UpdatedTime = now;
                item.UpdatedBy = userId;
                item.UpdatedByUserName = userName;

                if (isNew)
                    await _itemRepository.InsertAsync(item);
                else
                    await _itemRepository.UpdateAsync(item);
            }

            // Only ads that reference a template dropped from the list are removed. Ads with no
            // AdsCreativeId are never touched by this loop.
            foreach (var removedItem in existingItems.Where(x => x.AdsCreativeId.HasValue && !distinctIds.Contains(x.AdsCreativeId.Value)))
            {
                // A failure here leaves the ads already inserted or updated above in place.
                if (!string.IsNullOrEmpty(removedItem.ExternalId))
                    return FailedWithKey(
                        $"Quảng cáo \"{removedItem.Name}\" trong nhóm \"{group.Name}\" đã có trên nền tảng " +
                        "nên không bỏ được từ đây. Hãy tạm dừng hoặc xoá quảng cáo trên nền tảng trước.");

                removedItem.IsDeleted = true;
                removedItem.UpdatedTime = now;
                removedItem.UpdatedBy = userId;
                removedItem.UpdatedByUserName = userName;
                await _itemRepository.UpdateAsync(removedItem);
            }

            return null;
        }

        private async Task SaveTargetingAsync(AdsGroup group, AdsTargetingModel model, AdsPlatform platform, int userId, string userName, DateTimeOffset now)
        {
            // Each group is treated as having at most one active targeting row. The first one that
            // is not deleted is reused.
            var entity = await _targetingRepository.Query()
                .FirstOrDefaultAsync(x => x.AdsGroupId == group.Id && !x.IsDeleted);

            if (model == null)
            {
                if (entity != null)
                {
                    entity.IsDeleted = true;
                    entity.UpdatedTime = now;
                    entity.UpdatedBy = userId;
                    entity.UpdatedByUserName = userName;
                    await _targetingRepository.UpdateAsync(entity);
                }

                return;
            }

            var isNew = entity == null;
            entity ??= new AdsTargeting
            {
                Id = Guid.NewGuid(),
                AdsGroupId = group.Id,
                CreatedTime = now,
                CreatedBy = userId,
                CreatedByUserName = userName
            };

            entity.Platform = platform;
            // Lists are cleaned before being stored as JSON, so null input is stored as an empty
            // array rather than null.
            entity.KeywordsJson = JsonConvert.SerializeObject(CleanList(model.Keywords));
            entity.LocationsJson = JsonConvert.SerializeObject(CleanList(model.LocationIds));
            entity.LanguagesJson = JsonConvert.SerializeObject(CleanList(model.LanguageIds));
            // Age and gender values are copied as given, with no range check here.
            entity.AgeFrom = model.AgeFrom;
            entity.AgeTo = model.AgeTo;
            entity.Gender = model.Gender;
            entity.UpdatedTime = now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;

            if (isNew)
                await _targetingRepository.InsertAsync(entity);
            else
                await _targetingRepository.UpdateAsync(entity);
        }

        /// <summary>
        /// Only a campaign without an ExternalId can be deleted. Its ads, targeting and groups are
        /// soft-deleted first, and the campaign last.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(Guid id, int userId, string userName)
        {
            var campaign = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            if (campaign == null)
                return new BaseResult { Result = Lada.Framework.DTO.Result.Failed, Message = "Không tìm thấy chiến dịch." };

            // The check covers only the campaign's own ExternalId. Groups and ads under a campaign
            // without one are soft-deleted without their own check.
            if (!string.IsNullOrEmpty(campaign.ExternalId))
                return new BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Failed,
                    Message = "Chiến dịch đã có trên nền tảng. Hãy tạm dừng rồi xoá trên nền tảng trước (quảng cáo vẫn chạy và vẫn tiêu tiền nếu chỉ xoá trong LADA)."
                };

            var now = DateTimeOffset.Now;

            var groups = await _groupRepository.Query().Where(x => x.AdsCampaignId == id && !x.IsDeleted).ToListAsync();
            var groupIds = groups.Select(x => x.Id).ToList();

            // Ads and targeting are found through this campaign's group ids, so rows whose group
            // is already deleted are not included.
            var items = await _itemRepository.Query().Where(x => groupIds.Contains(x.AdsGroupId) && !x.IsDeleted).ToListAsync();
            var targetings = await _targetingRepository.Query().Where(x => groupIds.Contains(x.AdsGroupId) && !x.IsDeleted).ToListAsync();

            foreach (var item in items)
            {
                item.IsDeleted = true;
                item.UpdatedTime = now;
                item.UpdatedBy = userId;
                item.UpdatedByUserName = userName;
                await _itemRepository.UpdateAsync(item);
            }

            foreach (var targeting in targetings)
            {
                targeting.IsDeleted = true;
                targeting.UpdatedTime = now;
                targeting.UpdatedBy = userId;
                targeting.UpdatedByUserName = userName;
                await _targetingRepository.UpdateAsync(targeting);
            }

            foreach (var group in groups)
            {
                group.IsDeleted = true;
                group.UpdatedTime = now;
                group.UpdatedBy = userId;
                group.UpdatedByUserName = userName;
                await _groupRepository.UpdateAsync(group);
            }

            campaign.IsDeleted = true;
            campaign.UpdatedTime = now;
            campaign.UpdatedBy = userId;
            campaign.UpdatedByUserName = userName;
            await _repository.UpdateAsync(campaign);

            return new BaseResult { Result = Lada.Framework.DTO.Result.Success, Message = "Đã xoá chiến dịch nháp." };
        }

        /// <summary>
        /// Entries are trimmed, blanks and nulls are removed, and duplicates are dropped ignoring
        /// case, keeping the first spelling. For example, ["  a", "A", "", null, "b"] becomes ["a",
        /// "b"].
        /// </summary>
        private static List<string> CleanList(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Id is left as the default Guid.Empty on failure.
        /// </summary>
        private static BaseResultWithKey<Guid> FailedWithKey(string message)
        {
            return new BaseResultWithKey<Guid> { Result = Lada.Framework.DTO.Result.Failed, Message = message };
        }
    }
}
