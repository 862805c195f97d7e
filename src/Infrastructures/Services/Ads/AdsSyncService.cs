/*
 * Pulls campaigns, ad groups and ads for one ad account from a platform adapter and reconciles
 * them with stored rows by ExternalId. Unseen records are inserted. A matching record is
 * overwritten when it shows no differences or is still NotSynced or Pending; otherwise it keeps
 * its stored values and is marked OutOfSync with a JSON list of the differing fields. Each pass
 * loads the account with its connection, resolves the adapter, rejects manager accounts, times the
 * fetch and writes a Pull entry to the sync log on both failure and success. Groups attach only to
 * stored campaigns that have an ExternalId, and ads only to stored groups that have one, so
 * campaigns must be synced before groups and groups before ads; SyncAccountAsync runs the passes
 * in that order and merges their counts.
 */
using System.Diagnostics;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kéo dữ liệu từ nền tảng quảng cáo về và khớp theo ExternalId để
    /// đánh dấu LỆCH DỮ LIỆU (SYNCED / OUT_OF_SYNC). Luôn lấy được hệ thống
    /// cha trước: Campaign → AdGroup → Ad, vì chúng tham chiếu vào nhau
    /// bằng chính ExternalId.
    /// </summary>
    public class AdsSyncService : IAdsSyncService
    {
        /// <summary>
        /// The three entity repositories are read through Query() with soft-deleted rows filtered
        /// out, and written one row at a time through InsertAsync and UpdateAsync inside the sync
        /// loops.
        /// </summary>
        private readonly IRepository<AdsAccount> _accountRepository;
        private readonly IRepository<AdsCampaign> _campaignRepository;
        private readonly IRepository<AdsGroup> _groupRepository;
        private readonly IRepository<AdsItem> _itemRepository;
        /// <summary>
        /// TryGetAdapter returns null for a platform with no adapter, and each pass turns that into
        /// a failed result before any fetch or database read of child entities.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        private readonly IAdsSyncLogService _syncLogService;
        private readonly ILogger<AdsSyncService> _logger;

        public AdsSyncService(
            IRepository<AdsAccount> accountRepository,
            IRepository<AdsCampaign> campaignRepository,
            IRepository<AdsGroup> groupRepository,
            IRepository<AdsItem> itemRepository,
            IAdsPlatformAdapterFactory adapterFactory,
            IAdsSyncLogService syncLogService,
            ILogger<AdsSyncService> logger)
        {
            _accountRepository = accountRepository;
            _campaignRepository = campaignRepository;
            _groupRepository = groupRepository;
            _itemRepository = itemRepository;
            _adapterFactory = adapterFactory;
            _syncLogService = syncLogService;
            _logger = logger;
        }

        /// <summary>
        /// Besides reconciling campaigns, this is the only pass that stamps the account's
        /// LastSyncedAt; the order of checks is account lookup, adapter lookup, then the
        /// manager-account rejection.
        /// </summary>
        public async Task<AdsSyncResult> SyncCampaignsAsync(
            int adsAccountId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            var account = await LoadAccountAsync(adsAccountId);
            if (account == null) return Failed("Không tìm thấy tài khoản quảng cáo.");

            var adapter = _adapterFactory.TryGetAdapter(account.Platform);
            if (adapter == null)
                return Failed($"Nền tảng quảng cáo {account.Platform} chưa được hỗ trợ.");

            if (account.IsManager) return Failed(ManagerAccountMessage(account.Name));

            // The stopwatch is stopped right after the fetch, so the logged duration covers only
            // the platform call and not the database reads and writes that follow.
            var timer = Stopwatch.StartNew();
            List<AdsCampaignDto> remote;
            try
            {
                // The adapter receives the connection loaded through the Include in
                // LoadAccountAsync, together with the account's platform-side ExternalId.
                remote = await adapter.FetchCampaignsAsync(
                    account.AdsConnection, account.ExternalId, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failed fetch writes a failure log with zero records and returns before any
                // campaign row is inserted or updated.
                timer.Stop();
                await LogAsync(account, "SyncCampaigns", false, ex.Message,
                    timer.ElapsedMilliseconds, 0, userId, userName);
                _logger.LogError(ex, "Đồng bộ chiến dịch thất bại cho tài khoản {AccountId}", adsAccountId);
                return Failed(ex.Message);
            }
            timer.Stop();

            // TotalCount is the number of fetched campaigns; with an empty list the loop does
            // nothing and the pass still succeeds with all counts at zero.
            var result = new AdsSyncResult { TotalCount = remote.Count };

            // Tải phía LADA về một lần để so khớp theo ExternalId trong bộ nhớ.
            var existingList = await _campaignRepository.Query()
                .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            foreach (var dto in remote)
            {
                // If several stored campaigns share an ExternalId, only the first one in query
                // order is matched and updated.
                var local = existingList.FirstOrDefault(x => x.ExternalId == dto.ExternalId);

                // Chỉ có trên nền tảng, LADA chưa từng thấy → thêm mới.
                if (local == null)
                {
                    await _campaignRepository.InsertAsync(BuildCampaign(dto, account, userId, userName));
                    result.CreatedCount++;
                    continue;
                }

                var diffs = CompareCampaign(local, dto);

                // Không có khác biệt, hoặc bản ghi chưa từng đồng bộ / đang
                // chờ → ghi đè cho khớp với nền tảng.
                var resolvable = diffs.Count == 0
                    || local.SyncStatus == AdsSyncStatus.NotSynced
                    || local.SyncStatus == AdsSyncStatus.Pending;

                // For example, a stored campaign in Synced state named A, fetched back as B,
                // yields one diff and becomes OutOfSync while keeping A; the same campaign in
                // Pending state would be renamed to B and set to Synced.
                if (resolvable)
                {
                    ApplyCampaign(local, dto, account);
                    local.SyncStatus = AdsSyncStatus.Synced;
                    local.OutOfSyncDetailJson = null;
                    result.UpdatedCount++;
                }
                else
                {
                    // Người dùng đã chỉnh riêng trên LADA → GIỮ bản LADA,
                    // chỉ ghi tín hiệu chờ duyệt.
                    local.SyncStatus = AdsSyncStatus.OutOfSync;
                    // Only the diff list and the fresh raw response are written here; every other
                    // field keeps its stored value until the row becomes resolvable again.
                    local.OutOfSyncDetailJson = JsonConvert.SerializeObject(diffs);
                    local.RawResponseJson = dto.RawResponseJson;
                    result.OutOfSyncCount++;
                }

                // These stamps are applied in both branches, so an OutOfSync row still records
                // when it was last compared and by whom.
                local.LastSyncedAt = DateTimeOffset.Now;
                local.UpdatedTime = DateTimeOffset.Now;
                local.UpdatedBy = userId;
                local.UpdatedByUserName = userName;
                await _campaignRepository.UpdateAsync(local);
            }

            // The group and ad passes leave the account's LastSyncedAt unchanged.
            account.LastSyncedAt = DateTimeOffset.Now;
            await _accountRepository.UpdateAsync(account);

            // On success the log records the number of fetched campaigns, not the number actually
            // inserted or updated.
            await LogAsync(account, "SyncCampaigns", true, null,
                timer.ElapsedMilliseconds, remote.Count, userId, userName);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = $"Đã đồng bộ {remote.Count} chiến dịch: thêm {result.CreatedCount}, " +
                             $"cập nhật {result.UpdatedCount}, lệch dữ liệu {result.OutOfSyncCount}.";
            return result;
        }

        /// <summary>
        /// New campaigns start as Synced because every content field comes straight from the
        /// platform; ApplyCampaign fills those fields so insert and update share one mapping.
        /// </summary>
        private static AdsCampaign BuildCampaign(
            AdsCampaignDto dto, AdsAccount account, int userId, string userName)
        {
            var entity = new AdsCampaign
            {
                Id = Guid.NewGuid(),
                AdsAccountId = account.Id,
                AdsConnectionId = account.AdsConnectionId,
                Platform = account.Platform,
                SyncStatus = AdsSyncStatus.Synced,
                LastSyncedAt = DateTimeOffset.Now,
                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now,
                CreatedBy = userId,
                CreatedByUserName = userName,
                UpdatedBy = userId,
                UpdatedByUserName = userName
            };
            ApplyCampaign(entity, dto, account);
            return entity;
        }

        /// <summary>
        /// Copies each platform field onto the entity and clears LastErrorMessage; when the
        /// platform sends no currency, the account's currency code is used instead.
        /// </summary>
        private static void ApplyCampaign(AdsCampaign entity, AdsCampaignDto dto, AdsAccount account)
        {
            entity.ExternalId = dto.ExternalId;
            entity.Name = dto.Name;
            entity.Status = dto.Status;
            entity.Objective = dto.Objective;
            entity.BudgetType = dto.BudgetType;
            entity.BudgetAmount = dto.BudgetAmount;
            entity.CurrencyCode = dto.CurrencyCode ?? account.CurrencyCode;
            entity.BiddingStrategy = dto.BiddingStrategy;
            entity.ExternalBudgetId = dto.ExternalBudgetId;
            entity.StartDate = dto.StartDate;
            entity.EndDate = dto.EndDate;
            entity.ChannelType = dto.ChannelType;
            entity.ChannelSubType = dto.ChannelSubType;
            entity.PlatformPayloadJson = dto.PlatformPayloadJson;
            entity.RawResponseJson = dto.RawResponseJson;
            entity.LastErrorMessage = null;
        }

        /// <summary>
        /// Only name, status, budget amount, budget type and the two dates take part, so objective,
        /// bidding strategy, channel and payload fields are overwritten on resolvable rows but
        /// never make a campaign OutOfSync.
        /// </summary>
        private static List<AdsOutOfSyncField> CompareCampaign(AdsCampaign local, AdsCampaignDto remote)
        {
            var diffs = new List<AdsOutOfSyncField>();
            Compare(diffs, "Tên chiến dịch", local.Name, remote.Name);
            Compare(diffs, "Trạng thái", local.Status.ToString(), remote.Status.ToString());
            // Budgets are compared as text with at most four decimals, so 100.50 and 100.5 both
            // render as 100.5 and match, while differences past the fourth decimal are lost in
            // rounding.
            Compare(diffs, "Ngân sách", local.BudgetAmount.ToString("0.####"), remote.BudgetAmount.ToString("0.####"));
            Compare(diffs, "Loại ngân sách", local.BudgetType.ToString(), remote.BudgetType.ToString());
            // Only the calendar day is compared; a missing date renders as null, which Compare
            // treats the same as an empty string, so two missing dates match.
            Compare(diffs, "Ngày bắt đầu", local.StartDate?.ToString("yyyy-MM-dd"), remote.StartDate?.ToString("yyyy-MM-dd"));
            Compare(diffs, "Ngày kết thúc", local.EndDate?.ToString("yyyy-MM-dd"), remote.EndDate?.ToString("yyyy-MM-dd"));
            return diffs;
        }

        /// <summary>
        /// When adsCampaignId is null every stored campaign of the account that has an ExternalId
        /// is in scope; when it is set the pass is narrowed to that one campaign.
        /// </summary>
        public async Task<AdsSyncResult> SyncAdGroupsAsync(
            int adsAccountId, Guid? adsCampaignId, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var account = await LoadAccountAsync(adsAccountId);
            if (account == null) return Failed("Không tìm thấy tài khoản quảng cáo.");

            var adapter = _adapterFactory.TryGetAdapter(account.Platform);
            if (adapter == null)
                return Failed($"Nền tảng quảng cáo {account.Platform} chưa được hỗ trợ.");

            if (account.IsManager) return Failed(ManagerAccountMessage(account.Name));

            // Phải có chiến dịch phía LADA để gắn nhóm quảng cáo vào. Tải về
            // một lần rồi tra khớp ExternalId trong bộ nhớ.
            var campaigns = await _campaignRepository.Query()
                .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted && x.ExternalId != null)
                .ToListAsync(cancellationToken);

            // externalCampaignId stays null for a whole-account sync and is passed to the adapter
            // that way.
            string? externalCampaignId = null;
            if (adsCampaignId.HasValue)
            {
                var parent = campaigns.FirstOrDefault(x => x.Id == adsCampaignId.Value);
                // The lookup runs over the list already filtered to campaigns with an ExternalId,
                // so an unknown id, a soft-deleted campaign and a campaign never pushed to the
                // platform all end here with the same message.
                if (parent == null)
                    return Failed("Chiến dịch chưa được đẩy lên nền tảng nên không có nhóm để đồng bộ.");

                externalCampaignId = parent.ExternalId;
                // Replacing the list with the single parent also narrows the lookup dictionary and
                // the stored groups loaded below, so only that campaign's groups can be matched or
                // created.
                campaigns = new List<AdsCampaign> { parent };
            }

            var timer = Stopwatch.StartNew();
            List<AdsGroupDto> remote;
            try
            {
                remote = await adapter.FetchAdGroupsAsync(
                    account.AdsConnection, account.ExternalId, externalCampaignId, cancellationToken);
            }
            catch (Exception ex)
            {
                timer.Stop();
                await LogAsync(account, "SyncAdGroups", false, ex.Message,
                    timer.ElapsedMilliseconds, 0, userId, userName);
                _logger.LogError(ex, "Đồng bộ nhóm quảng cáo thất bại cho tài khoản {AccountId}", adsAccountId);
                return Failed(ex.Message);
            }
            timer.Stop();

            // Chỉ giữ nhóm trên nền tảng thuộc về chiến dịch phía LADA — những
            // chiến dịch đã bị xoá mềm bên LADA thì không gắn lại để tránh
            // thấy nhóm mồ côi.
            var campaignByExternalId = campaigns
                .Where(x => x.ExternalId != null)
                .GroupBy(x => x.ExternalId!)
                .ToDictionary(g => g.Key, g => g.First());

            // The dictionary keeps the first campaign for each ExternalId, so duplicates do not
            // make ToDictionary throw; TotalCount includes groups later skipped for lack of a
            // parent, so the created, updated and out-of-sync counts can add up to less than it.
            var result = new AdsSyncResult { TotalCount = remote.Count };

            // Stored groups are loaded only for campaigns in scope, so a remote group matches a
            // stored one only when that stored group belongs to one of these campaigns.
            var campaignIds = campaigns.Select(x => x.Id).ToList();
            var existingList = await _groupRepository.Query()
                .Where(x => campaignIds.Contains(x.AdsCampaignId) && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            foreach (var dto in remote)
            {
                // Nhóm mồ côi (chiến dịch cha không thuộc tài khoản LADA)
                // là lỗi của nền tảng/kết nối, không phải việc của đồng bộ.
                if (!campaignByExternalId.TryGetValue(dto.ExternalCampaignId, out var parent))
                    continue;

                // As with campaigns, duplicate ExternalIds among stored groups resolve to the
                // first one found.
                var local = existingList.FirstOrDefault(x => x.ExternalId == dto.ExternalId);

                if (local == null)
                {
                    // The new group is attached to the stored parent campaign's Id, found through
                    // the group's ExternalCampaignId.
                    await _groupRepository.InsertAsync(BuildGroup(dto, parent, account, userId, userName));
                    result.CreatedCount++;
                    continue;
                }

                var diffs = CompareGroup(local, dto);

                // The same resolvable rule as for campaigns applies, using only the fields checked
                // by CompareGroup.
                var resolvable = diffs.Count == 0
                    || local.SyncStatus == AdsSyncStatus.NotSynced
                    || local.SyncStatus == AdsSyncStatus.Pending;

                if (resolvable)
                {
                    ApplyGroup(local, dto, parent, account);
                    local.SyncStatus = AdsSyncStatus.Synced;
                    local.OutOfSyncDetailJson = null;
                    result.UpdatedCount++;
                }
                else
                {
                    local.SyncStatus = AdsSyncStatus.OutOfSync;
                    local.OutOfSyncDetailJson = JsonConvert.SerializeObject(diffs);
                    local.RawResponseJson = dto.RawResponseJson;
                    result.OutOfSyncCount++;
                }

                local.LastSyncedAt = DateTimeOffset.Now;
                local.UpdatedTime = DateTimeOffset.Now;
                local.UpdatedBy = userId;
                local.UpdatedByUserName = userName;
                await _groupRepository.UpdateAsync(local);
            }

            // Groups without a stored parent are skipped without being counted or mentioned in the
            // message, unlike the ad pass.
            await LogAsync(account, "SyncAdGroups", true, null,
                timer.ElapsedMilliseconds, remote.Count, userId, userName);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = $"Đã đồng bộ {remote.Count} nhóm quảng cáo: thêm {result.CreatedCount}, " +
                             $"cập nhật {result.UpdatedCount}, lệch dữ liệu {result.OutOfSyncCount}.";
            return result;
        }

        /// <summary>
        /// The parent campaign Id is set both in the initializer and again by ApplyGroup, from the
        /// same campaign, so the two always agree.
        /// </summary>
        private static AdsGroup BuildGroup(
            AdsGroupDto dto, AdsCampaign campaign, AdsAccount account, int userId, string userName)
        {
            var entity = new AdsGroup
            {
                Id = Guid.NewGuid(),
                AdsCampaignId = campaign.Id,
                AdsAccountId = account.Id,
                Platform = account.Platform,
                SyncStatus = AdsSyncStatus.Synced,
                LastSyncedAt = DateTimeOffset.Now,
                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now,
                CreatedBy = userId,
                CreatedByUserName = userName,
                UpdatedBy = userId,
                UpdatedByUserName = userName
            };
            ApplyGroup(entity, dto, campaign, account);
            return entity;
        }

        /// <summary>
        /// Unlike campaigns, groups carry no dates or budget here; every field listed is
        /// overwritten on each resolvable sync.
        /// </summary>
        private static void ApplyGroup(AdsGroup entity, AdsGroupDto dto, AdsCampaign campaign, AdsAccount account)
        {
            // Gắn lại theo chiến dịch phía LADA (đúng cha) chứ không tin id
            // kéo về, vốn chỉ là tham chiếu nội bộ của nền tảng.
            entity.AdsCampaignId = campaign.Id;
            entity.ExternalId = dto.ExternalId;
            entity.Name = dto.Name;
            entity.Status = dto.Status;
            entity.CpcBid = dto.CpcBid;
            entity.CurrencyCode = dto.CurrencyCode ?? account.CurrencyCode;
            entity.GroupType = dto.GroupType;
            entity.PlatformPayloadJson = dto.PlatformPayloadJson;
            entity.RawResponseJson = dto.RawResponseJson;
            entity.LastErrorMessage = null;
        }

        /// <summary>
        /// Ngân sách được quản ở cấp chiến dịch nên KHÔNG so sánh ở đây —
        /// nhóm quảng cáo không có ngân sách của riêng nó trên nền tảng.
        /// </summary>
        private static List<AdsOutOfSyncField> CompareGroup(AdsGroup local, AdsGroupDto remote)
        {
            var diffs = new List<AdsOutOfSyncField>();
            Compare(diffs, "Tên nhóm", local.Name, remote.Name);
            Compare(diffs, "Trạng thái", local.Status.ToString(), remote.Status.ToString());
            // A missing bid renders as null and equals an empty string, so two missing bids match;
            // 0.5 and 0.50 both render as 0.5 and match.
            Compare(diffs, "Giá thầu CPC", local.CpcBid?.ToString("0.####"), remote.CpcBid?.ToString("0.####"));
            return diffs;
        }

        /// <summary>
        /// Follows the group pass but scopes through two levels: campaigns with an ExternalId, then
        /// their groups with an ExternalId, and only fetched ads whose ExternalGroupId matches one
        /// of those groups are processed.
        /// </summary>
        public async Task<AdsSyncResult> SyncAdsAsync(
            int adsAccountId, Guid? adsCampaignId, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var account = await LoadAccountAsync(adsAccountId);
            if (account == null) return Failed("Không tìm thấy tài khoản quảng cáo.");

            var adapter = _adapterFactory.TryGetAdapter(account.Platform);
            if (adapter == null)
                return Failed($"Nền tảng quảng cáo {account.Platform} chưa được hỗ trợ.");

            // Only this pass consults the adapter's capabilities; the campaign and group passes
            // call their fetch methods without that check.
            var capabilities = adapter.GetCapabilities();
            if (!capabilities.CanFetchAds)
                return Failed($"{capabilities.DisplayName} chưa hỗ trợ đọc danh sách quảng cáo.");

            if (account.IsManager) return Failed(ManagerAccountMessage(account.Name));

            var campaigns = await _campaignRepository.Query()
                .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted && x.ExternalId != null)
                .ToListAsync(cancellationToken);

            string? externalCampaignId = null;
            if (adsCampaignId.HasValue)
            {
                // An unknown, soft-deleted or never-pushed campaign id fails here before any
                // fetch, with the same message for each case.
                var parent = campaigns.FirstOrDefault(x => x.Id == adsCampaignId.Value);
                if (parent == null)
                    return Failed("Chiến dịch chưa được đẩy lên nền tảng nên không có quảng cáo để đồng bộ.");

                externalCampaignId = parent.ExternalId;
                campaigns = new List<AdsCampaign> { parent };
            }

            // Quảng cáo bám nhóm quảng cáo; giới hạn vào các nhóm thuộc những
            // chiến dịch phía LADA đã được đẩy lên nền tảng.
            var campaignIds = campaigns.Select(x => x.Id).ToList();
            // Groups without an ExternalId are excluded, so ads can never be attached to a group
            // that exists only locally.
            var groups = await _groupRepository.Query()
                .Where(x => campaignIds.Contains(x.AdsCampaignId) && !x.IsDeleted && x.ExternalId != null)
                .ToListAsync(cancellationToken);

            var timer = Stopwatch.StartNew();
            List<AdsAdDto> remote;
            try
            {
                remote = await adapter.FetchAdsAsync(account.AdsConnection, account.ExternalId, externalCampaignId, null, cancellationToken);
            }
            catch (Exception ex)
            {
                timer.Stop();
                // Only this pass tags its log entries with the Ad entity level and the requested
                // campaign id, which is null for a whole-account sync.
                await LogAsync(account, "SyncAds", false, ex.Message,
                    timer.ElapsedMilliseconds, 0, userId, userName,
                    AdsEntityLevel.Ad, adsCampaignId);
                _logger.LogError(ex, "Đồng bộ quảng cáo thất bại cho tài khoản {AccountId}", adsAccountId);
                return Failed(ex.Message);
            }
            timer.Stop();

            // The first stored group for each ExternalId wins, which keeps ToDictionary from
            // throwing on duplicates.
            var groupByExternalId = groups
                .GroupBy(x => x.ExternalId!)
                .ToDictionary(g => g.Key, g => g.First());

            var result = new AdsSyncResult { TotalCount = remote.Count };
            // Counts fetched ads with no matching group in scope; it affects only the message, and
            // TotalCount still includes those ads.
            var skippedOrphan = 0;

            var groupIds = groups.Select(x => x.Id).ToList();
            var existingList = await _itemRepository.Query()
                .Where(x => groupIds.Contains(x.AdsGroupId) && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            foreach (var dto in remote)
            {
                // Quảng cáo mồ côi (nhóm cha không thuộc LADA) là lỗi của
                // nền tảng/kết nối chứ không phải việc của đồng bộ.
                if (!groupByExternalId.TryGetValue(dto.ExternalGroupId, out var group))
                {
                    skippedOrphan++;
                    continue;
                }

                var local = existingList.FirstOrDefault(x => x.ExternalId == dto.ExternalId);

                if (local == null)
                {
                    await _itemRepository.InsertAsync(BuildItem(dto, group, account, userId, userName));
                    result.CreatedCount++;
                    continue;
                }

                // Only name, status and ad type are compared, so approval status is copied on
                // resolvable rows but never makes an ad OutOfSync.
                var diffs = CompareItem(local, dto);

                var resolvable = diffs.Count == 0
                    || local.SyncStatus == AdsSyncStatus.NotSynced
                    || local.SyncStatus == AdsSyncStatus.Pending;

                if (resolvable)
                {
                    ApplyItem(local, dto, group);
                    local.SyncStatus = AdsSyncStatus.Synced;
                    local.OutOfSyncDetailJson = null;
                    result.UpdatedCount++;
                }
                else
                {
                    local.SyncStatus = AdsSyncStatus.OutOfSync;
                    local.OutOfSyncDetailJson = JsonConvert.SerializeObject(diffs);
                    local.RawResponseJson = dto.RawResponseJson;
                    result.OutOfSyncCount++;
                }

                local.LastSyncedAt = DateTimeOffset.Now;
                local.UpdatedTime = DateTimeOffset.Now;
                local.UpdatedBy = userId;
                local.UpdatedByUserName = userName;
                await _itemRepository.UpdateAsync(local);
            }

            await LogAsync(account, "SyncAds", true, null,
                timer.ElapsedMilliseconds, remote.Count, userId, userName,
                AdsEntityLevel.Ad, adsCampaignId);

            result.Result = Lada.Framework.DTO.Result.Success;
            // For example, 10 fetched ads of which 3 point at groups not stored locally give a
            // message starting with 10, counts that add up to 7, and a note that 3 were skipped
            // and that groups should be synced first.
            result.Message = $"Đã đồng bộ {remote.Count} quảng cáo: thêm {result.CreatedCount}, " +
                             $"cập nhật {result.UpdatedCount}, lệch dữ liệu {result.OutOfSyncCount}." +
                             (skippedOrphan > 0
                                ? $" Bỏ qua {skippedOrphan} quảng cáo vì nhóm cha chưa được đồng bộ về LADA — " +
                                  "hãy đồng bộ nhóm quảng cáo trước rồi chạy lại."
                                : string.Empty);
            return result;
        }

        /// <summary>
        /// The ad takes its campaign id from the group, so it carries both parents without needing
        /// the campaign list.
        /// </summary>
        private static AdsItem BuildItem(
            AdsAdDto dto, AdsGroup group, AdsAccount account, int userId, string userName)
        {
            var entity = new AdsItem
            {
                Id = Guid.NewGuid(),
                AdsGroupId = group.Id,
                AdsCampaignId = group.AdsCampaignId,
                AdsAccountId = account.Id,
                Platform = account.Platform,
                // Creative do module LADA quản — để trống thay vì gắn mù quáng
                // rồi sai khóa ngoại.
                AdsCreativeId = null,
                SyncStatus = AdsSyncStatus.Synced,
                LastSyncedAt = DateTimeOffset.Now,
                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now,
                CreatedBy = userId,
                CreatedByUserName = userName,
                UpdatedBy = userId,
                UpdatedByUserName = userName
            };
            ApplyItem(entity, dto, group);
            return entity;
        }

        /// <summary>
        /// ApplyItem takes no account, so ads get no currency or connection fields and keep
        /// whatever creative link they already had, since AdsCreativeId is set only when the ad is
        /// built.
        /// </summary>
        private static void ApplyItem(AdsItem entity, AdsAdDto dto, AdsGroup group)
        {
            // Bám đúng nhóm/chiến dịch cha phía LADA thay vì tin id kéo về.
            entity.AdsGroupId = group.Id;
            entity.AdsCampaignId = group.AdsCampaignId;
            entity.ExternalId = dto.ExternalId;
            entity.Name = dto.Name;
            entity.AdType = dto.AdType;
            entity.Status = dto.Status;
            entity.ApprovalStatus = dto.ApprovalStatus;
            entity.RawResponseJson = dto.RawResponseJson;
            entity.LastErrorMessage = null;
        }

        /// <summary>
        /// Ad type is compared as the raw string, so a difference in letter case counts as a diff.
        /// </summary>
        private static List<AdsOutOfSyncField> CompareItem(AdsItem local, AdsAdDto remote)
        {
            var diffs = new List<AdsOutOfSyncField>();
            Compare(diffs, "Tên quảng cáo", local.Name, remote.Name);
            Compare(diffs, "Trạng thái", local.Status.ToString(), remote.Status.ToString());
            Compare(diffs, "Loại quảng cáo", local.AdType, remote.AdType);
            return diffs;
        }

        /// <summary>
        /// A campaign failure returns that result unchanged. A group failure returns the group
        /// status with the campaign counts and both messages. Otherwise the counts are summed, for
        /// example 5 campaigns, 12 groups and 30 ads fetched give a TotalCount of 47, and the
        /// overall status is the ad pass status. That status can be failed even though the campaign
        /// and group work was already written.
        /// </summary>
        public async Task<AdsSyncResult> SyncAccountAsync(
            int adsAccountId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            // Đúng thứ tự phụ thuộc: chiến dịch rồi nhóm rồi quảng cáo.
            var campaignResult = await SyncCampaignsAsync(adsAccountId, userId, userName, cancellationToken);
            if (campaignResult.Result != Lada.Framework.DTO.Result.Success) return campaignResult;

            var groupResult = await SyncAdGroupsAsync(
                adsAccountId, null, userId, userName, cancellationToken);
            if (groupResult.Result != Lada.Framework.DTO.Result.Success)
            {
                return new AdsSyncResult
                {
                    Result = groupResult.Result,
                    CreatedCount = campaignResult.CreatedCount,
                    UpdatedCount = campaignResult.UpdatedCount,
                    OutOfSyncCount = campaignResult.OutOfSyncCount,
                    TotalCount = campaignResult.TotalCount,
                    Message = campaignResult.Message + " " + groupResult.Message
                };
            }

            var adResult = await SyncAdsAsync(
                adsAccountId, null, userId, userName, cancellationToken);

            return new AdsSyncResult
            {
                Result = adResult.Result,
                CreatedCount = campaignResult.CreatedCount + groupResult.CreatedCount + adResult.CreatedCount,
                UpdatedCount = campaignResult.UpdatedCount + groupResult.UpdatedCount + adResult.UpdatedCount,
                OutOfSyncCount = campaignResult.OutOfSyncCount + groupResult.OutOfSyncCount + adResult.OutOfSyncCount,
                TotalCount = campaignResult.TotalCount + groupResult.TotalCount + adResult.TotalCount,
                Message = $"{campaignResult.Message} {groupResult.Message} {adResult.Message}"
            };
        }

        /// <summary>
        /// The connection is included because every fetch passes account.AdsConnection to the
        /// adapter; a missing or soft-deleted account yields null, which callers report as not
        /// found.
        /// </summary>
        private Task<AdsAccount?> LoadAccountAsync(int adsAccountId) =>
            _accountRepository.Query()
                .Include(x => x.AdsConnection)
                .FirstOrDefaultAsync(x => x.Id == adsAccountId && !x.IsDeleted);

        /// <summary>
        /// Null and empty are treated as equal, then the text is compared ordinally, so case
        /// matters: Sale against sale is a diff. The original values, including null, are kept in
        /// the recorded entry.
        /// </summary>
        private static void Compare(List<AdsOutOfSyncField> diffs, string field, string? local, string? remote)
        {
            var a = local ?? string.Empty;
            var b = remote ?? string.Empty;
            if (string.Equals(a, b, StringComparison.Ordinal)) return;
            diffs.Add(new AdsOutOfSyncField { Field = field, LocalValue = local, RemoteValue = remote });
        }

        /// <summary>
        /// Every entry is logged as a Pull; entity level and id stay null unless passed, which only
        /// SyncAds does, and the record count is the fetched count on success or zero on failure.
        /// </summary>
        private Task LogAsync(
            AdsAccount account, string action, bool success, string? error, long durationMs,
            int recordCount, int userId, string userName,
            AdsEntityLevel? entityLevel = null, Guid? entityId = null) =>
            _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = account.AdsConnectionId,
                AdsAccountId = account.Id,
                Platform = account.Platform,
                Direction = AdsSyncDirection.Pull,
                EntityLevel = entityLevel,
                EntityId = entityId,
                Action = action,
                IsSuccess = success,
                ErrorMessage = error,
                DurationMs = durationMs,
                RecordCount = recordCount,
                CreatedBy = userId,
                CreatedByUserName = userName
            });

        /// <summary>
        /// Returned by all three passes when the account is flagged as a manager account, after the
        /// adapter lookup.
        /// </summary>
        private static string ManagerAccountMessage(string accountName) =>
            "\"" + accountName + "\" là tài khoản quản lý (MCC) nên không chứa dữ liệu quảng cáo. " +
            "Hãy chọn một tài khoản quảng cáo nằm dưới nó.";

        /// <summary>
        /// A failed result carries only the status and message; no counts are set, so
        /// SyncAccountAsync adds only the defaults when a later pass fails.
        /// </summary>
        private static AdsSyncResult Failed(string message) =>
            new AdsSyncResult { Result = Lada.Framework.DTO.Result.Failed, Message = message };
    }
}
