/*
 * Takes an ads campaign planned locally, checks it against what its platform adapter supports,
 * creates it on the platform, and then changes its status and daily budget there. The
 * single-campaign operations work on a PublishContext from LoadContextAsync, which holds the
 * campaign, its account and connection and, when asked, its groups with creatives and parsed
 * targeting. ValidateContext and BuildPublishRequest both read that context. Each platform call is
 * timed and written to the sync log through LogAsync before its outcome is applied to local
 * records. Publishing first claims the campaign by moving it to PendingSync in one conditional
 * update, and on success SaveExternalIdsAsync stores the platform's ids, matching groups by name
 * and ads by group name plus first headline. Bulk status changes check the whole batch first and
 * then call SetStatusAsync once per campaign.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Đẩy chiến dịch đã lập ở LADA lên nền tảng quảng cáo và điều khiển trạng thái, ngân sách trên đó.
    /// </summary>
    public class AdsPublishService : IAdsPublishService
    {
        /// <summary>
        /// The repositories are the only route to local records; all reads filter soft-deleted rows
        /// except the re-reads in ApplyStatusLocallyAsync and the bulk snapshot query.
        /// </summary>
        private readonly IRepository<AdsCampaign> _campaignRepository;
        private readonly IRepository<AdsGroup> _groupRepository;
        private readonly IRepository<AdsItem> _itemRepository;
        private readonly IRepository<AdsCreative> _creativeRepository;
        private readonly IRepository<AdsTargeting> _targetingRepository;
        private readonly IRepository<AdsAccount> _accountRepository;
        /// <summary>
        /// Resolves the adapter for a campaign's platform. TryGetAdapter can return null, and every
        /// operation that needs an adapter turns that into a refusal or a validation error.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        /// <summary>
        /// Receives one entry per platform call, written by LogAsync after the call returns.
        /// </summary>
        private readonly IAdsSyncLogService _syncLogService;
        private readonly ILogger<AdsPublishService> _logger;

        /// <summary>
        /// Upper bound on the distinct, non-empty ids accepted by SetStatusManyAsync; larger
        /// batches are rejected before anything is loaded.
        /// </summary>
        public const int MaxBulkStatusCampaigns = 500;

        public AdsPublishService(IRepository<AdsCampaign> campaignRepository, IRepository<AdsGroup> groupRepository, IRepository<AdsItem> itemRepository, IRepository<AdsCreative> creativeRepository, IRepository<AdsTargeting> targetingRepository, IRepository<AdsAccount> accountRepository, IAdsPlatformAdapterFactory adapterFactory, IAdsSyncLogService syncLogService, ILogger<AdsPublishService> logger)
        {
            _campaignRepository = campaignRepository;
            _groupRepository = groupRepository;
            _itemRepository = itemRepository;
            _creativeRepository = creativeRepository;
            _targetingRepository = targetingRepository;
            _accountRepository = accountRepository;
            _adapterFactory = adapterFactory;
            _syncLogService = syncLogService;
            _logger = logger;
        }

        /// <summary>
        /// Builds a read-only summary for the publish screen: it loads the full context, validates
        /// it and counts groups, ads and keywords without calling the platform or saving anything.
        /// It returns null when the campaign, its account or the account's connection cannot be
        /// loaded. An unsupported platform still yields a preview, because null capabilities make
        /// ValidateContext report a single error, which sets CanPublish to false.
        /// </summary>
        public async Task<AdsPublishPreviewItem?> GetPublishPreviewAsync(Guid campaignId)
        {
            var context = await LoadContextAsync(campaignId);
            if (context == null)
            {
                return null;
            }

            // A null adapter is not a failure here; capabilities simply stay null and are passed
            // on as null.
            var adapter = _adapterFactory.TryGetAdapter(context.Campaign.Platform);
            var capabilities = adapter?.GetCapabilities();
            var (errors, warnings) = ValidateContext(context, capabilities);
            // Null when there is no end date; see CalculateRunningDays for the inclusive day
            // count.
            var runningDays = CalculateRunningDays(context.Campaign.StartDate, context.Campaign.EndDate);

            // EstimatedMaxCost multiplies the budget amount by the running days, e.g. 50 over 10
            // days gives 500, and stays null without an end date. The currency falls back to the
            // account's code. AdCount counts creatives as resolved per group, so a creative linked
            // by two items counts twice.
            var preview = new AdsPublishPreviewItem
            {
                CampaignId = context.Campaign.Id,
                CampaignName = context.Campaign.Name,
                Platform = context.Campaign.Platform,
                PlatformStr = context.Campaign.Platform.GetDescription(),
                AdsAccountName = context.Account.Name,
                ExternalAccountId = context.Account.ExternalId,
                IsTestAccount = context.Account.IsTestAccount,
                BudgetType = context.Campaign.BudgetType,
                BudgetTypeStr = context.Campaign.BudgetType.GetDescription(),
                DailyBudget = context.Campaign.BudgetAmount,
                CurrencyCode = context.Campaign.CurrencyCode ?? context.Account.CurrencyCode,
                StartDate = context.Campaign.StartDate,
                EndDate = context.Campaign.EndDate,
                RunningDays = runningDays,
                EstimatedMaxCost = runningDays.HasValue ? context.Campaign.BudgetAmount * runningDays.Value : null,
                GroupCount = context.Groups.Count,
                AdCount = context.Groups.Sum(g => g.Creatives.Count),
                KeywordCount = context.Groups.Sum(g => g.Keywords.Count),
                Errors = errors,
                Warnings = warnings,
                CanPublish = errors.Count == 0,
                SupportsValidateOnly = capabilities?.SupportsValidateOnly ?? false
            };

            // Warnings is the same list that ValidateContext returned, so this message is appended
            // after the validation warnings.
            if (!runningDays.HasValue)
            {
                preview.Warnings.Add("Chiến dịch chưa có ngày kết thúc nên sẽ chạy vô thời hạn — chi phí không có trần.");
            }

            return preview;
        }

        /// <summary>
        /// Asks the platform to check the campaign without creating it. The adapter must report
        /// SupportsValidateOnly, and local errors from ValidateContext end the call with those
        /// errors. Local warnings are dropped. No local record changes; the only write is the sync
        /// log entry.
        /// </summary>
        public async Task<AdsPublishResult> ValidateCampaignAsync(Guid campaignId, int userId, string userName)
        {
            var context = await LoadContextAsync(campaignId);
            if (context == null)
            {
                return Failed("Không tìm thấy chiến dịch.");
            }

            var adapter = _adapterFactory.TryGetAdapter(context.Campaign.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {context.Campaign.Platform} chưa được hỗ trợ.");
            }

            var capabilities = adapter.GetCapabilities();
            if (!capabilities.SupportsValidateOnly)
            {
                return Failed(capabilities.DisplayName + " không hỗ trợ kiểm tra trước khi đẩy.");
            }

            // Kiểm tra cục bộ trước để khỏi gọi nền tảng cho một đống lỗi ta biết trước.
            var (errors, _) = ValidateContext(context, capabilities);
            if (errors.Count > 0)
            {
                return new AdsPublishResult
                {
                    Result = Result.Error,
                    Message = "Dữ liệu chiến dịch chưa đủ điều kiện. Hãy sửa các lỗi bên dưới.",
                    ValidationErrors = errors
                };
            }

            // The request has the same shape that PublishCampaignAsync sends, so a passing check
            // covers the same payload.
            var request = BuildPublishRequest(context);
            var stopwatch = Stopwatch.StartNew();
            // Adapter exceptions are not caught here, so they reach the caller and no log entry is
            // written.
            var mutate = await adapter.ValidateCampaignAsync(context.Connection, request, CancellationToken.None);
            stopwatch.Stop();

            await LogAsync(context, "ValidateCampaign", request, mutate, stopwatch.ElapsedMilliseconds, userId, userName, AdsEntityLevel.Campaign);
            return new AdsPublishResult
            {
                Result = mutate.Success ? Result.Success : Result.Error,
                Message = mutate.Message,
                PlatformErrorCode = mutate.PlatformErrorCode
            };
        }

        /// <summary>
        /// Creates the campaign, its groups and its ads on the platform. It refuses when the
        /// campaign already has an ExternalId or is PendingSync, when there is no adapter or
        /// CanPublishCampaign is false, or when ValidateContext returns errors. Otherwise it claims
        /// the campaign, calls the adapter and logs the call. It then either marks the campaign
        /// Error with the platform message or stores the returned ids through SaveExternalIdsAsync.
        /// </summary>
        public async Task<AdsPublishResult> PublishCampaignAsync(Guid campaignId, int userId, string userName)
        {
            var context = await LoadContextAsync(campaignId);
            if (context == null)
            {
                return Failed("Không tìm thấy chiến dịch.");
            }

            var campaign = context.Campaign;
            // An ExternalId means the platform already holds this campaign. Publishing again would
            // create a second one there, so changes go through UpdateCampaignAsync instead.
            if (!string.IsNullOrEmpty(campaign.ExternalId))
            {
                return Failed("Chiến dịch đã có trên nền tảng rồi. Dùng chức năng cập nhật thay vì đẩy lại từ đầu.");
            }

            // Khoá tạm: nếu đã đang đẩy thì không cho đẩy chồng — nền tảng sẽ tạo đôi chiến dịch.
            if (campaign.SyncStatus == AdsSyncStatus.PendingSync)
            {
                return Failed("Chiến dịch đang trong quá trình đẩy lên nền tảng. Hãy đợi kết quả rồi kiểm tra log đồng bộ.");
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
            }

            var capabilities = adapter.GetCapabilities();
            if (!capabilities.CanPublishCampaign)
            {
                return Failed(capabilities.DisplayName + " chưa hỗ trợ tạo chiến dịch từ LADA.");
            }

            var (errors, _) = ValidateContext(context, capabilities);
            if (errors.Count > 0)
            {
                return new AdsPublishResult
                {
                    Result = Result.Error,
                    Message = "Dữ liệu chiến dịch chưa đủ điều kiện đẩy lên nền tảng.",
                    ValidationErrors = errors
                };
            }

            // The request is built from the copy loaded above, so later database changes to the
            // campaign are not reflected in what is sent.
            var request = BuildPublishRequest(context);

            // Claim the campaign in one conditional database update, so only one request can move it to PendingSync.
            var claimed = await _campaignRepository.Query()
                .Where(x => x.Id == campaign.Id && x.SyncStatus != AdsSyncStatus.PendingSync && (x.ExternalId == null || x.ExternalId == ""))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.SyncStatus, AdsSyncStatus.PendingSync));
            // Zero rows means that, after this request loaded the campaign, another request set
            // PendingSync or an ExternalId was written. The earlier PendingSync check only saw the
            // loaded copy, so this update is the check that holds when two requests run together.
            if (claimed == 0)
            {
                return Failed("Chiến dịch đang trong quá trình đẩy lên nền tảng. Hãy đợi kết quả rồi kiểm tra log đồng bộ.");
            }

            // Đánh dấu đang đẩy trước khi gọi mạng — nếu tiến trình chết giữa chừng, log vẫn có dấu vết.
            campaign.SyncStatus = AdsSyncStatus.PendingSync;
            // ExecuteUpdateAsync writes straight to the database and does not touch the loaded
            // entity. The in-memory status is therefore set to PendingSync just above to match
            // before this entity is saved again with the cleared error and the audit fields.
            campaign.LastErrorMessage = null;
            campaign.UpdatedTime = DateTimeOffset.Now;
            campaign.UpdatedBy = userId;
            campaign.UpdatedByUserName = userName;
            await _campaignRepository.UpdateAsync(campaign);

            var stopwatch = Stopwatch.StartNew();
            // An adapter exception becomes a failed result, so the code below still logs the
            // attempt and moves the campaign from PendingSync to Error. Without this, the claim
            // would stay in place and every later publish of this campaign would be refused.
            AdsMutateResult mutate;
            try
            {
                mutate = await adapter.PublishCampaignAsync(context.Connection, request, CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Stopping an already stopped Stopwatch has no effect, so the second Stop below
                // leaves the elapsed time unchanged.
                stopwatch.Stop();
                _logger.LogError(exception, "Đẩy chiến dịch {CampaignId} lên nền tảng thất bại", campaignId);
                mutate = new AdsMutateResult { Success = false, Message = exception.Message };
            }
            stopwatch.Stop();

            await LogAsync(context, "PublishCampaign", request, mutate, stopwatch.ElapsedMilliseconds, userId, userName, AdsEntityLevel.Campaign);

            // On failure ExternalId stays empty and the status becomes Error, so the claim
            // condition matches again and a later publish can retry.
            if (!mutate.Success)
            {
                campaign.SyncStatus = AdsSyncStatus.Error;
                campaign.LastErrorMessage = mutate.Message;
                campaign.UpdatedTime = DateTimeOffset.Now;
                await _campaignRepository.UpdateAsync(campaign);
                return new AdsPublishResult { Result = Result.Error, Message = mutate.Message, PlatformErrorCode = mutate.PlatformErrorCode };
            }

            // The campaign leaves PendingSync inside SaveExternalIdsAsync, which marks it Synced
            // and Paused.
            await SaveExternalIdsAsync(context, mutate, userId, userName);
            return new AdsPublishResult
            {
                Result = Result.Success,
                Message = "Đã tạo chiến dịch trên nền tảng ở trạng thái tạm dừng. Hãy kiểm tra lại trên nền tảng rồi bật chạy khi thấy đúng.",
                ExternalCampaignId = mutate.ExternalCampaignId,
                ExternalBudgetId = mutate.ExternalBudgetId
            };
        }

        /// <summary>
        /// Ghi ID nền tảng cấp cho chiến dịch, các nhóm và quảng cáo.
        /// Nhóm/quảng cáo khớp bằng tên từ kết quả trả về.
        /// </summary>
        private async Task SaveExternalIdsAsync(PublishContext context, AdsMutateResult mutate, int userId, string userName)
        {
            // One timestamp is shared by the campaign, its groups and its ads, so the whole
            // publish carries the same LastSyncedAt.
            var now = DateTimeOffset.Now;
            var campaign = context.Campaign;

            campaign.ExternalId = mutate.ExternalCampaignId;
            campaign.ExternalBudgetId = mutate.ExternalBudgetId;
            campaign.SyncStatus = AdsSyncStatus.Synced;
            campaign.Status = AdsEntityStatus.Paused; // mặc định tạo ở trạng thái tạm dừng
            // Vừa đẩy xong là khớp nền tảng — xoá chi tiết lệch đã ghi trước đó.
            campaign.OutOfSyncDetailJson = null;
            campaign.LastErrorMessage = null;
            campaign.LastSyncedAt = now;
            campaign.UpdatedTime = now;
            campaign.UpdatedBy = userId;
            campaign.UpdatedByUserName = userName;
            await _campaignRepository.UpdateAsync(campaign);

            // Groups are matched by name. Two groups with the same name receive the same external
            // id. A name the platform did not return leaves that group PendingSync with a message,
            // and the publish still counts as a success.
            foreach (var node in context.Groups)
            {
                if (mutate.ExternalGroupIds.TryGetValue(node.Group.Name, out var externalGroupId))
                {
                    node.Group.ExternalId = externalGroupId;
                    node.Group.SyncStatus = AdsSyncStatus.Synced;
                }
                else
                {
                    node.Group.SyncStatus = AdsSyncStatus.PendingSync;
                    node.Group.LastErrorMessage = "Nền tảng không trả về ID nhóm quảng cáo. Hãy đồng bộ lại từ nền tảng.";
                }
                // Status is set to Paused whether or not an id came back, matching the
                // DesiredStatus sent in the request.
                node.Group.Status = AdsEntityStatus.Paused;
                node.Group.LastSyncedAt = now;
                node.Group.UpdatedTime = now;
                node.Group.UpdatedBy = userId;
                node.Group.UpdatedByUserName = userName;
                await _groupRepository.UpdateAsync(node.Group);

                foreach (var creative in node.Creatives)
                {
                    // The ad key is the group name, a pipe, then the creative's first parsed
                    // headline, or FirstHeadline's fixed fallback when there is none. For example,
                    // group A with headlines [Sale, Now] looks up A|Sale. Creatives in one group
                    // with the same first headline share a key and therefore the same id.
                    var key = node.Group.Name + "|" + FirstHeadline(creative);
                    // A missing key gives null, which UpsertAdsItemAsync stores as PendingSync
                    // with no external id.
                    var externalAdId = mutate.ExternalAdIds.TryGetValue(key, out var id) ? id : null;
                    await UpsertAdsItemAsync(context, node.Group, creative, externalAdId, now, userId, userName);
                }
            }
        }

        /// <summary>
        /// Tạo hoặc cập nhật bản ghi AdsItem (quảng cáo thực tế) cho mẫu quảng cáo đã đẩy lên nền tảng.
        /// </summary>
        private async Task UpsertAdsItemAsync(PublishContext context, AdsGroup group, AdsCreative creative, string? externalAdId, DateTimeOffset now, int userId, string userName)
        {
            // An existing live item is matched by its group and creative pair, so saving twice
            // updates the item rather than inserting a duplicate.
            var existing = await _itemRepository.Query()
                .FirstOrDefaultAsync(x => x.AdsGroupId == group.Id && x.AdsCreativeId == creative.Id && !x.IsDeleted);

            var isNew = existing == null;
            // A new item copies the campaign, account and platform from the context; an existing
            // item keeps its original creation fields.
            var item = existing ?? new AdsItem
            {
                Id = Guid.NewGuid(),
                AdsGroupId = group.Id,
                AdsCreativeId = creative.Id,
                AdsCampaignId = context.Campaign.Id,
                AdsAccountId = context.Account.Id,
                Platform = context.Campaign.Platform,
                CreatedTime = now,
                CreatedBy = userId,
                CreatedByUserName = userName
            };

            item.Name = creative.Name;
            // Every item written here gets this same fixed ad type.
            item.AdType = "RESPONSIVE_SEARCH_AD";
            // ExternalId is overwritten even with null, so an item that already had an id loses it
            // when the platform returns none for its key.
            item.ExternalId = externalAdId;
            item.Status = AdsEntityStatus.Paused;
            // PendingSync marks an item whose platform id is still unknown; Synced is used only
            // when an id was returned.
            item.SyncStatus = string.IsNullOrEmpty(externalAdId) ? AdsSyncStatus.PendingSync : AdsSyncStatus.Synced;
            item.LastSyncedAt = now;
            item.UpdatedTime = now;
            item.UpdatedBy = userId;
            item.UpdatedByUserName = userName;

            if (isNew)
            {
                await _itemRepository.InsertAsync(item);
            }
            else
            {
                await _itemRepository.UpdateAsync(item);
            }
        }

        /// <summary>
        /// Sends the campaign's name, status and dates to a campaign that already exists on the
        /// platform. Budget, groups and ads are not part of this request. It requires an ExternalId
        /// and CanUpdateCampaign. Success marks the campaign Synced and failure marks it Error with
        /// the platform message. The audit fields are saved in both cases.
        /// </summary>
        public async Task<AdsPublishResult> UpdateCampaignAsync(Guid campaignId, int userId, string userName)
        {
            var context = await LoadContextAsync(campaignId);
            if (context == null)
            {
                return Failed("Không tìm thấy chiến dịch.");
            }

            var campaign = context.Campaign;
            if (string.IsNullOrEmpty(campaign.ExternalId))
            {
                return Failed("Chiến dịch chưa có trên nền tảng. Hãy dùng chức năng đẩy lên trước.");
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
            }
            if (!adapter.GetCapabilities().CanUpdateCampaign)
            {
                return Failed(adapter.GetCapabilities().DisplayName + " chưa hỗ trợ cập nhật chiến dịch từ LADA.");
            }

            // Status is sent as stored locally, so this call can also switch the campaign between
            // running and paused on the platform.
            var request = new AdsCampaignUpdateRequest
            {
                ExternalAccountId = context.Account.ExternalId,
                ExternalCampaignId = campaign.ExternalId,
                Name = campaign.Name,
                Status = campaign.Status,
                StartDate = campaign.StartDate,
                EndDate = campaign.EndDate
            };

            var stopwatch = Stopwatch.StartNew();
            // Adapter exceptions are not caught here, so a throwing call writes neither the log
            // entry nor the local status.
            var mutate = await adapter.UpdateCampaignAsync(context.Connection, request, CancellationToken.None);
            stopwatch.Stop();

            await LogAsync(context, "UpdateCampaign", request, mutate, stopwatch.ElapsedMilliseconds, userId, userName, AdsEntityLevel.Campaign);

            // LastSyncedAt moves only on success, so after a failure it still shows the last
            // successful sync.
            campaign.SyncStatus = mutate.Success ? AdsSyncStatus.Synced : AdsSyncStatus.Error;
            campaign.LastErrorMessage = mutate.Success ? null : mutate.Message;
            if (mutate.Success)
            {
                // Vừa ghi LADA đẩy lên xong là khớp nền tảng — xoá chi tiết lệch đã ghi trước đó.
                campaign.OutOfSyncDetailJson = null;
                campaign.LastSyncedAt = DateTimeOffset.Now;
            }
            campaign.UpdatedTime = DateTimeOffset.Now;
            campaign.UpdatedBy = userId;
            campaign.UpdatedByUserName = userName;
            await _campaignRepository.UpdateAsync(campaign);

            return new AdsPublishResult
            {
                Result = mutate.Success ? Result.Success : Result.Error,
                Message = mutate.Message,
                ExternalCampaignId = campaign.ExternalId,
                PlatformErrorCode = mutate.PlatformErrorCode
            };
        }

        /// <summary>
        /// Changes the status of a campaign, group or ad on the platform. The entity is looked up
        /// at its own level to find its ExternalId and its owning campaign. An ad also needs its
        /// group's ExternalId, which is sent as the parent id. The owning campaign's context,
        /// loaded without children, supplies the connection and account. The local record changes
        /// only after the platform reports success.
        /// </summary>
        public async Task<AdsPublishResult> SetStatusAsync(AdsEntityLevel level, Guid id, AdsEntityStatus status, int userId, string userName)
        {
            // Draft is refused before any lookup.
            if (status == AdsEntityStatus.Draft)
            {
                return Failed("Trạng thái nháp chỉ tồn tại trong LADA, không đẩy lên nền tảng được.");
            }

            // Tra ExternalId của đối tượng và chiến dịch cha (để ghi log đúng phạm vi).
            string? externalId;
            string? externalParentId = null;
            // Every case that reaches the code after the switch assigns this; the default case
            // returns, so it is definitely assigned there.
            Guid campaignId;

            switch (level)
            {
                case AdsEntityLevel.Campaign:
                    var campaign = await _campaignRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                    if (campaign == null)
                    {
                        return Failed("Không tìm thấy chiến dịch.");
                    }
                    if (string.IsNullOrEmpty(campaign.ExternalId))
                    {
                        return Failed("Chiến dịch chưa có trên nền tảng nên chưa đổi trạng thái được.");
                    }
                    campaignId = campaign.Id;
                    externalId = campaign.ExternalId;
                    break;

                case AdsEntityLevel.AdsGroup:
                    var group = await _groupRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                    if (group == null)
                    {
                        return Failed("Không tìm thấy nhóm quảng cáo.");
                    }
                    if (string.IsNullOrEmpty(group.ExternalId))
                    {
                        return Failed("Nhóm quảng cáo chưa có trên nền tảng nên chưa đổi trạng thái được.");
                    }
                    campaignId = group.AdsCampaignId;
                    externalId = group.ExternalId;
                    break;

                case AdsEntityLevel.Ads:
                    // Include loads the group so its ExternalId can be checked and sent as the
                    // parent id.
                    var item = await _itemRepository.Query().Include(x => x.AdsGroup).FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                    if (item == null)
                    {
                        return Failed("Không tìm thấy quảng cáo.");
                    }
                    if (string.IsNullOrEmpty(item.ExternalId))
                    {
                        return Failed("Quảng cáo chưa có trên nền tảng nên chưa đổi trạng thái được.");
                    }
                    if (string.IsNullOrEmpty(item.AdsGroup?.ExternalId))
                    {
                        return Failed("Nhóm chứa quảng cáo này chưa có trên nền tảng nên chưa đổi trạng thái được.");
                    }
                    campaignId = item.AdsCampaignId;
                    externalId = item.ExternalId;
                    externalParentId = item.AdsGroup.ExternalId;
                    break;

                default:
                    return Failed($"Cấp đối tượng {level} chưa hỗ trợ đổi trạng thái.");
            }

            // Only the campaign, account and connection are needed for a status call, so groups
            // and creatives are not loaded.
            var context = await LoadContextAsync(campaignId, includeChildren: false);
            if (context == null)
            {
                return Failed("Không tìm thấy chiến dịch chứa đối tượng này.");
            }

            var adapter = _adapterFactory.TryGetAdapter(context.Campaign.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {context.Campaign.Platform} chưa được hỗ trợ.");
            }
            if (!adapter.GetCapabilities().CanChangeStatus)
            {
                return Failed(adapter.GetCapabilities().DisplayName + " chưa hỗ trợ bật/tắt từ LADA.");
            }

            var stopwatch = Stopwatch.StartNew();
            var mutate = await adapter.ChangeStatusAsync(context.Connection, context.Account.ExternalId, level, externalId, status, externalParentId, CancellationToken.None);
            stopwatch.Stop();

            // The logged request is an anonymous object holding the values sent. The entity id is
            // the id passed in, not the campaign id, so the entry points at the group or ad that
            // changed.
            await LogAsync(context, $"ChangeStatus.{level}", new { level = level.ToString(), externalId, externalParentId, status = status.ToString() }, mutate, stopwatch.ElapsedMilliseconds, userId, userName, level, id);

            if (mutate.Success)
            {
                // The record is re-read rather than reused from the switch above, because each
                // case there holds its own local variable.
                await ApplyStatusLocallyAsync(level, id, status, userId, userName);
            }

            return new AdsPublishResult
            {
                Result = mutate.Success ? Result.Success : Result.Error,
                Message = mutate.Message,
                PlatformErrorCode = mutate.PlatformErrorCode
            };
        }

        /// <summary>Phản ánh trạng thái vừa đổi lên nền tảng vào bản ghi LADA, không chờ lần đồng bộ sau.</summary>
        private async Task ApplyStatusLocallyAsync(AdsEntityLevel level, Guid id, AdsEntityStatus status, int userId, string userName)
        {
            // One timestamp serves both LastSyncedAt and UpdatedTime.
            var now = DateTimeOffset.Now;
            switch (level)
            {
                case AdsEntityLevel.Campaign:
                    // These lookups have no IsDeleted filter, so a soft-deleted record is still
                    // updated; a missing record ends the method with no error.
                    var campaign = await _campaignRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
                    if (campaign == null) return;
                    campaign.Status = status;
                    campaign.SyncStatus = AdsSyncStatus.Synced;
                    campaign.LastSyncedAt = now;
                    campaign.UpdatedTime = now;
                    campaign.UpdatedBy = userId;
                    campaign.UpdatedByUserName = userName;
                    await _campaignRepository.UpdateAsync(campaign);
                    break;

                case AdsEntityLevel.AdsGroup:
                    var group = await _groupRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
                    if (group == null) return;
                    group.Status = status;
                    group.SyncStatus = AdsSyncStatus.Synced;
                    group.LastSyncedAt = now;
                    group.UpdatedTime = now;
                    group.UpdatedBy = userId;
                    group.UpdatedByUserName = userName;
                    await _groupRepository.UpdateAsync(group);
                    break;

                case AdsEntityLevel.Ads:
                    var item = await _itemRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
                    if (item == null) return;
                    item.Status = status;
                    item.SyncStatus = AdsSyncStatus.Synced;
                    item.LastSyncedAt = now;
                    item.UpdatedTime = now;
                    item.UpdatedBy = userId;
                    item.UpdatedByUserName = userName;
                    await _itemRepository.UpdateAsync(item);
                    break;
            }
        }

        /// <summary>
        /// Đổi trạng thái nhiều chiến dịch theo lô (bật/tạm dừng).
        /// Kiểm tra và khớp dữ liệu nằm trong một lần nạp theo lô, còn việc gọi nền tảng vẫn đi qua
        /// <see cref="SetStatusAsync"/> từng chiến dịch để mỗi lần đổi đều được ghi AdsSyncLog.
        /// </summary>
        public async Task<AdsBulkStatusResult> SetStatusManyAsync(List<Guid> campaignIds, AdsEntityStatus status, int userId, string userName, CancellationToken cancellationToken = default)
        {
            // The result is filled in place and returned from every exit, including the
            // rejections.
            var result = new AdsBulkStatusResult();

            // Lô chỉ được phép đưa ra Đang chạy hoặc Tạm dừng; ngoài hai trạng thái đó là bug phía gọi, không phải dữ liệu sai.
            if (status != AdsEntityStatus.Running && status != AdsEntityStatus.Paused)
            {
                return RejectBulkStatus(result, "Lô chỉ đổi được sang Đang chạy hoặc Tạm dừng.");
            }

            // Null input is treated as empty. Empty Guids are dropped and duplicates removed
            // before the count checks, e.g. [x, x, Guid.Empty, y] becomes [x, y] with a count of
            // 2.
            var ids = (campaignIds ?? new List<Guid>()).Where(x => x != Guid.Empty).Distinct().ToList();
            if (ids.Count == 0)
            {
                return RejectBulkStatus(result, "Chưa chọn chiến dịch nào.");
            }
            // The cap is applied after de-duplication, so repeated ids do not count against it.
            if (ids.Count > MaxBulkStatusCampaigns)
            {
                return RejectBulkStatus(result, $"Tối đa {MaxBulkStatusCampaigns} chiến dịch mỗi lần đổi trạng thái; đang gửi {ids.Count}.");
            }

            // Một lần nạp theo lô, chỉ lấy các cột cần dùng thay vì kéo cả bản ghi.
            var snapshots = await _campaignRepository.Query()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name, x.Status, x.ExternalId })
                .ToListAsync(cancellationToken);

            // Báo cả những ID không tồn tại thay vì âm thầm bỏ qua — nếu không UI sẽ đếm thiếu.
            var missing = ids.Except(snapshots.Select(x => x.Id)).ToList();
            // Any missing id rejects the whole batch before a single platform call, so a batch is
            // never half-applied because of a bad id.
            if (missing.Count > 0)
            {
                // Only the first three missing ids are listed, followed by an ellipsis when there
                // are more.
                return RejectBulkStatus(result, $"{missing.Count} chiến dịch không tồn tại hoặc đã bị xoá: " + string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? "…" : string.Empty));
            }

            // Every id was confirmed present above, so the indexer below always finds its entry.
            var snapshotById = snapshots.ToDictionary(x => x.Id);

            foreach (var campaignId in ids)
            {
                // Cancellation is checked only between campaigns. A campaign already handed to
                // SetStatusAsync finishes, and the partial result is not returned when this
                // throws.
                cancellationToken.ThrowIfCancellationRequested();

                var snapshot = snapshotById[campaignId];
                var item = new AdsBulkStatusItemResult
                {
                    CampaignId = campaignId,
                    CampaignName = snapshot.Name
                };
                // The entry is added before its outcome is known, so every id gets exactly one
                // entry, including skipped ones.
                result.Items.Add(item);

                // Campaigns that were never published are skipped rather than failed, because
                // there is nothing to change on the platform.
                if (string.IsNullOrWhiteSpace(snapshot.ExternalId))
                {
                    item.Outcome = AdsBulkStatusOutcome.Skipped;
                    item.Message = "chiến dịch chưa được đẩy lên nền tảng.";
                    continue;
                }

                // Đã ở đúng trạng thái thì báo "Bỏ qua" thay vì gọi mạng một cách vô ích.
                if (snapshot.Status == status)
                {
                    item.Outcome = AdsBulkStatusOutcome.Skipped;
                    item.Message = $"đã ở trạng thái {status.GetDescription()}.";
                    continue;
                }

                try
                {
                    // SetStatusAsync reloads the campaign and checks the adapter again, so a
                    // campaign can still fail there after passing the snapshot checks.
                    var single = await SetStatusAsync(AdsEntityLevel.Campaign, campaignId, status, userId, userName);
                    item.Outcome = single.Result == Result.Success ? AdsBulkStatusOutcome.Success : AdsBulkStatusOutcome.Failed;
                    item.Message = single.Message;
                    item.PlatformErrorCode = single.PlatformErrorCode;
                }
                catch (Exception exception)
                {
                    // An exception for one campaign is recorded as Failed with a generic message,
                    // and the loop continues with the next id.
                    _logger.LogError(exception, "Đổi trạng thái chiến dịch {CampaignId} trong lô thất bại", campaignId);
                    item.Outcome = AdsBulkStatusOutcome.Failed;
                    item.Message = "Lỗi ngoài dự kiến khi gọi nền tảng — xem nhật ký hệ thống.";
                }
            }

            // Only failures make the batch an error; skips do not. SuccessCount is always shown
            // over ids.Count, while a zero skipped or failed count drops its clause from the
            // message.
            result.Result = result.FailedCount == 0 ? Result.Success : Result.Error;
            result.Message = $"Đã đổi trạng thái {result.SuccessCount}/{ids.Count} chiến dịch"
                + (result.SkippedCount > 0 ? $", bỏ qua {result.SkippedCount}" : string.Empty)
                + (result.FailedCount > 0 ? $", thất bại {result.FailedCount}" : string.Empty)
                + ".";
            return result;
        }

        /// <summary>
        /// Marks the whole batch as refused. Every call happens before the loop, so Items is still
        /// empty, which lets callers tell a refused batch from one whose items all failed.
        /// </summary>
        private static AdsBulkStatusResult RejectBulkStatus(AdsBulkStatusResult result, string message)
        {
            result.Rejected = true;
            result.Result = Result.Error;
            result.Message = message;
            return result;
        }

        /// <summary>
        /// Changes the daily budget of a published campaign through its ExternalBudgetId. An amount
        /// of zero or less is refused before anything is loaded. The local BudgetAmount changes
        /// only after the platform reports success. A failed call leaves the campaign record
        /// untouched, and the failure shows only in the sync log and the returned result.
        /// </summary>
        public async Task<AdsPublishResult> SetBudgetAsync(Guid campaignId, decimal dailyBudget, int userId, string userName)
        {
            if (dailyBudget <= 0)
            {
                return Failed("Ngân sách theo ngày phải lớn hơn 0.");
            }

            var context = await LoadContextAsync(campaignId, includeChildren: false);
            if (context == null)
            {
                return Failed("Không tìm thấy chiến dịch.");
            }

            var campaign = context.Campaign;
            if (string.IsNullOrEmpty(campaign.ExternalBudgetId))
            {
                return Failed("Chiến dịch chưa có ngân sách trên nền tảng. Hãy đẩy chiến dịch lên trước.");
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
            }
            if (!adapter.GetCapabilities().CanChangeBudget)
            {
                return Failed(adapter.GetCapabilities().DisplayName + " chưa hỗ trợ đổi ngân sách từ LADA.");
            }

            var stopwatch = Stopwatch.StartNew();
            // Adapter exceptions are not caught here; the local budget stays as it was if the call
            // throws.
            var mutate = await adapter.ChangeBudgetAsync(context.Connection, context.Account.ExternalId, campaign.ExternalBudgetId, dailyBudget, CancellationToken.None);
            stopwatch.Stop();

            // level and entityId keep their defaults, so the entry is recorded at campaign level
            // against this campaign.
            await LogAsync(context, "ChangeBudget", new { externalBudgetId = campaign.ExternalBudgetId, dailyBudget }, mutate, stopwatch.ElapsedMilliseconds, userId, userName);

            if (mutate.Success)
            {
                campaign.BudgetAmount = dailyBudget;
                campaign.SyncStatus = AdsSyncStatus.Synced;
                campaign.LastErrorMessage = null;
                campaign.LastSyncedAt = DateTimeOffset.Now;
                campaign.UpdatedTime = DateTimeOffset.Now;
                campaign.UpdatedBy = userId;
                campaign.UpdatedByUserName = userName;
                await _campaignRepository.UpdateAsync(campaign);
            }

            return new AdsPublishResult
            {
                Result = mutate.Success ? Result.Success : Result.Error,
                Message = mutate.Message,
                ExternalBudgetId = campaign.ExternalBudgetId,
                PlatformErrorCode = mutate.PlatformErrorCode
            };
        }

        // ------------------------------------------------------------------
        // Tải dữ liệu và kiểm tra
        // ------------------------------------------------------------------

        private async Task<PublishContext?> LoadContextAsync(Guid campaignId, bool includeChildren = true)
        {
            // Returns null when the campaign is missing or soft-deleted, or when its account is
            // missing, soft-deleted or has no connection. Callers cannot tell these cases apart
            // and report them all as a missing campaign.
            var campaign = await _campaignRepository.Query().FirstOrDefaultAsync(x => x.Id == campaignId && !x.IsDeleted);
            if (campaign == null)
            {
                return null;
            }

            var account = await _accountRepository.Query()
                .Include(x => x.AdsConnection)
                .FirstOrDefaultAsync(x => x.Id == campaign.AdsAccountId && !x.IsDeleted);
            if (account?.AdsConnection == null)
            {
                return null;
            }

            var context = new PublishContext
            {
                Campaign = campaign,
                Account = account,
                Connection = account.AdsConnection
            };

            // With includeChildren false the context stops here and Groups stays empty.
            if (!includeChildren)
            {
                return context;
            }

            // Ordering by name fixes the order of groups in the request and in the validation
            // messages.
            var groups = await _groupRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var groupIds = groups.Select(x => x.Id).ToList();
            // Items link groups to creatives, so a group's creatives are reached only through its
            // live items.
            var items = await _itemRepository.Query().Where(x => groupIds.Contains(x.AdsGroupId) && !x.IsDeleted).ToListAsync();
            // Items with no creative id are left out of the creative query.
            var creativeIds = items.Where(x => x.AdsCreativeId.HasValue).Select(x => x.AdsCreativeId!.Value).Distinct().ToList();
            var creatives = await _creativeRepository.Query().Where(x => creativeIds.Contains(x.Id) && !x.IsDeleted).ToListAsync();
            // All live targeting rows for the loaded groups are fetched at once and split per
            // group below.
            var targetings = await _targetingRepository.Query().Where(x => groupIds.Contains(x.AdsGroupId) && !x.IsDeleted).ToListAsync();

            foreach (var group in groups)
            {
                var node = new PublishGroupNode { Group = group };
                // Each item maps to its creative. Items whose creative is missing, deleted or
                // unset are dropped, and two items sharing a creative add it twice.
                node.Creatives = items
                    .Where(x => x.AdsGroupId == group.Id)
                    .Select(x => creatives.FirstOrDefault(c => c.Id == x.AdsCreativeId))
                    .Where(x => x != null)
                    .Cast<AdsCreative>()
                    .ToList();
                // Only the first targeting row of a group is used.
                node.Targeting = targetings.FirstOrDefault(x => x.AdsGroupId == group.Id);
                // Missing targeting or unreadable JSON gives empty lists, which ValidateContext
                // then reports as missing keywords and locations.
                node.Keywords = ParseJsonList(node.Targeting?.KeywordsJson);
                node.LocationIds = ParseJsonList(node.Targeting?.LocationsJson);
                node.LanguageIds = ParseJsonList(node.Targeting?.LanguagesJson);
                context.Groups.Add(node);
            }

            return context;
        }

        /// <summary>
        /// Returns blocking errors and non-blocking warnings; callers publish or validate only when
        /// errors is empty. The checks accumulate, so one call reports every problem at once. The
        /// exception is null capabilities, which end the check with a single error.
        /// </summary>
        private static (List<string> Errors, List<string> Warnings) ValidateContext(PublishContext context, AdsPlatformCapabilities? capabilities)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            var campaign = context.Campaign;

            if (capabilities == null)
            {
                errors.Add($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
                return (errors, warnings);
            }

            // Connection and account checks come first, so their errors appear at the top of the
            // list.
            if (context.Connection.Status != AdsConnectionStatus.Connected)
            {
                errors.Add("Kết nối tới nền tảng chưa ở trạng thái đã kết nối. Hãy cấp quyền và kiểm tra kết nối lại.");
            }
            if (!context.Account.IsActive)
            {
                errors.Add("Tài khoản quảng cáo đang tắt đồng bộ. Hãy bật lại trước khi đẩy chiến dịch.");
            }
            if (context.Account.IsManager)
            {
                errors.Add("Tài khoản quản lý (MCC) không chạy quảng cáo trực tiếp được. Hãy chọn tài khoản quảng cáo con.");
            }

            // Budget type and amount are both checked, so a campaign can get two budget errors at
            // once.
            if (!capabilities.SupportedBudgetTypes.Contains(campaign.BudgetType))
            {
                errors.Add(capabilities.DisplayName + " không hỗ trợ loại ngân sách " + campaign.BudgetType.GetDescription() + ".");
            }
            if (campaign.BudgetAmount <= 0)
            {
                errors.Add("Ngân sách phải lớn hơn 0.");
            }
            if (!capabilities.SupportedObjectives.Contains(campaign.Objective))
            {
                // Không phải mục tiêu nào cũng có kiểu chiến dịch tương ứng.
                warnings.Add(capabilities.DisplayName + " chưa map mục tiêu " + campaign.Objective.GetDescription() + " — chiến dịch sẽ tạo dưới dạng chiến dịch tìm kiếm.");
            }

            // Equal start and end dates pass; only a start later than the end is an error.
            if (campaign.StartDate.HasValue && campaign.EndDate.HasValue && campaign.StartDate.Value > campaign.EndDate.Value)
            {
                errors.Add("Ngày bắt đầu phải trước ngày kết thúc.");
            }
            // Today comes from the server's local clock.
            var today = DateOnly.FromDateTime(DateTime.Today);
            if (campaign.EndDate.HasValue && campaign.EndDate.Value < today)
            {
                errors.Add("Ngày kết thúc đã ở quá khứ nên chiến dịch sẽ không chạy.");
            }
            // A past start is only a warning, unlike a past end, which blocks.
            if (campaign.StartDate.HasValue && campaign.StartDate.Value < today)
            {
                warnings.Add("Ngày bắt đầu ở quá khứ — nền tảng sẽ chạy ngay khi được bật.");
            }

            // No groups is an error only for platforms that have an ad group level.
            if (capabilities.HasAdGroupLevel && context.Groups.Count == 0)
            {
                errors.Add("Chiến dịch chưa có nhóm quảng cáo nào.");
            }

            foreach (var node in context.Groups)
            {
                var groupLabel = "Nhóm \"" + node.Group.Name + "\"";
                // The label is built before the name check, so an unnamed group's other errors
                // show empty quotes.
                if (string.IsNullOrWhiteSpace(node.Group.Name))
                {
                    errors.Add("Có nhóm quảng cáo chưa đặt tên.");
                }
                if (node.Creatives.Count == 0)
                {
                    errors.Add(groupLabel + " chưa có mẫu quảng cáo nào.");
                }

                foreach (var creative in node.Creatives)
                {
                    ValidateCreative(creative, capabilities.CreativeLimits, groupLabel, errors);
                }

                if (capabilities.SupportsKeywordTargeting)
                {
                    // Keywords or locations alone are enough; only a group with neither is an
                    // error.
                    if (node.Keywords.Count == 0 && node.LocationIds.Count == 0)
                    {
                        errors.Add(groupLabel + " chưa có từ khoá hoặc vị trí nhắm chọn — nền tảng sẽ không biết hiển thị quảng cáo cho ai.");
                    }

                    // A limit of 0 means no maximum is checked.
                    var maxKeywords = capabilities.CreativeLimits.MaxKeywordsPerGroup;
                    if (maxKeywords > 0 && node.Keywords.Count > maxKeywords)
                    {
                        errors.Add($"{groupLabel} có {node.Keywords.Count} từ khoá, vượt giới hạn {maxKeywords}.");
                    }
                }

                // Only an explicit bid of zero or less gives a warning; a null bid passes with no
                // warning.
                if (node.Group.CpcBid.HasValue && node.Group.CpcBid.Value <= 0)
                {
                    warnings.Add(groupLabel + " chưa đặt giá thầu CPC — nền tảng sẽ dùng giá thầu mặc định của chiến dịch.");
                }
            }

            return (errors, warnings);
        }

        /// <summary>
        /// Checks one creative against the platform's limits and appends any errors under the
        /// group's prefix. A limit of 0 turns its check off, e.g. MaxHeadlines 0 allows any count.
        /// Counts use ParseJsonList output, so blank entries are dropped before they are counted or
        /// measured.
        /// </summary>
        private static void ValidateCreative(AdsCreative creative, AdsCreativeLimits limits, string prefix, List<string> errors)
        {
            var headlines = ParseJsonList(creative.HeadlinesJson);
            var descriptions = ParseJsonList(creative.DescriptionsJson);
            var creativeLabel = string.IsNullOrWhiteSpace(creative.Name) ? "không tên" : creative.Name;

            if (limits.MinHeadlines > 0 && headlines.Count < limits.MinHeadlines)
            {
                errors.Add($"{prefix}, mẫu \"{creativeLabel}\": cần ít nhất {limits.MinHeadlines} tiêu đề, hiện có {headlines.Count}.");
            }
            if (limits.MaxHeadlines > 0 && headlines.Count > limits.MaxHeadlines)
            {
                errors.Add($"{prefix}, mẫu \"{creativeLabel}\": chỉ được tối đa {limits.MaxHeadlines} tiêu đề.");
            }
            if (limits.MaxHeadlineLength > 0)
            {
                // Reports how many entries are too long, not which ones; with a limit of 30, three
                // headlines of 31 or more characters give one error with a count of 3.
                var overLength = headlines.Count(x => x.Length > limits.MaxHeadlineLength);
                if (overLength > 0)
                {
                    errors.Add($"{prefix}, mẫu \"{creativeLabel}\": {overLength} tiêu đề vượt {limits.MaxHeadlineLength} ký tự.");
                }
            }

            if (limits.MinDescriptions > 0 && descriptions.Count < limits.MinDescriptions)
            {
                errors.Add($"{prefix}, mẫu \"{creativeLabel}\": cần ít nhất {limits.MinDescriptions} mô tả, hiện có {descriptions.Count}.");
            }
            if (limits.MaxDescriptions > 0 && descriptions.Count > limits.MaxDescriptions)
            {
                errors.Add($"{prefix}, mẫu \"{creativeLabel}\": chỉ được tối đa {limits.MaxDescriptions} mô tả.");
            }
            if (limits.MaxDescriptionLength > 0)
            {
                var overLength = descriptions.Count(x => x.Length > limits.MaxDescriptionLength);
                if (overLength > 0)
                {
                    errors.Add($"{prefix}, mẫu \"{creativeLabel}\": {overLength} mô tả vượt {limits.MaxDescriptionLength} ký tự.");
                }
            }

            // The URL and image checks only look for a non-blank value; the content is not
            // examined.
            if (limits.RequiresFinalUrl && string.IsNullOrWhiteSpace(creative.FinalUrl))
            {
                errors.Add(prefix + ", mẫu \"" + creativeLabel + "\": thiếu URL đích.");
            }
            if (limits.RequiresImage && string.IsNullOrWhiteSpace(creative.ImageUrl))
            {
                errors.Add(prefix + ", mẫu \"" + creativeLabel + "\": thiếu ảnh.");
            }
        }

        // ------------------------------------------------------------------
        // Đóng gói dữ liệu
        // ------------------------------------------------------------------

        private static AdsCampaignPublishRequest BuildPublishRequest(PublishContext context)
        {
            // Maps the loaded context onto the adapter request. DesiredStatus is always Paused, so
            // the platform creates the campaign stopped until it is turned on.
            var campaign = context.Campaign;
            var request = new AdsCampaignPublishRequest
            {
                ExternalAccountId = context.Account.ExternalId,
                Name = campaign.Name,
                Objective = campaign.Objective,
                BudgetType = campaign.BudgetType,
                BudgetAmount = campaign.BudgetAmount,
                StartDate = campaign.StartDate,
                EndDate = campaign.EndDate,
                DesiredStatus = AdsEntityStatus.Paused,
                PlatformPayloadJson = campaign.PlatformPayloadJson
            };

            // Groups go into the request in the name order set by LoadContextAsync.
            foreach (var node in context.Groups)
            {
                var groupRequest = new AdsGroupPublishRequest
                {
                    Name = node.Group.Name,
                    CpcBid = node.Group.CpcBid,
                    PlatformPayloadJson = node.Group.PlatformPayloadJson,
                    Targeting = new AdsTargetingPublishRequest
                    {
                        Keywords = node.Keywords,
                        LocationIds = node.LocationIds,
                        LanguageIds = node.LanguageIds,
                        AgeFrom = node.Targeting?.AgeFrom,
                        AgeTo = node.Targeting?.AgeTo,
                        Gender = node.Targeting?.Gender,
                        PlatformPayloadJson = node.Targeting?.PlatformPayloadJson
                    }
                };

                // Headlines and descriptions are parsed again here, so the request carries the
                // same trimmed lists that ValidateCreative checked.
                foreach (var creative in node.Creatives)
                {
                    groupRequest.Creatives.Add(new AdsCreativePublishRequest
                    {
                        Headlines = ParseJsonList(creative.HeadlinesJson),
                        Descriptions = ParseJsonList(creative.DescriptionsJson),
                        FinalUrl = creative.FinalUrl,
                        Path1 = creative.Path1,
                        Path2 = creative.Path2,
                        ImageUrl = creative.ImageUrl,
                        VideoUrl = creative.VideoUrl
                    });
                }

                request.Groups.Add(groupRequest);
            }

            return request;
        }

        private static int? CalculateRunningDays(DateOnly? startDate, DateOnly? endDate)
        {
            // Counts days inclusively, and no end date gives null. A missing start counts from
            // today. E.g. start day number 100 and end 109 give 109 - 100 + 1 = 10; an end before
            // the start is clamped to 0.
            if (!endDate.HasValue)
            {
                return null;
            }
            var start = startDate ?? DateOnly.FromDateTime(DateTime.Today);
            var days = endDate.Value.DayNumber - start.DayNumber + 1;
            return days > 0 ? days : 0;
        }

        private static string FirstHeadline(AdsCreative creative)
        {
            // Falls back to a fixed text when no headline survives parsing, so the ad key in
            // SaveExternalIdsAsync always has a second part.
            var headlines = ParseJsonList(creative.HeadlinesJson);
            return headlines.FirstOrDefault() ?? "quang-cao";
        }

        private static List<string> ParseJsonList(string? json)
        {
            // Null, empty or whitespace JSON gives an empty list.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }
            try
            {
                // E.g. [" Sale ", "", null] becomes [Sale]. A JSON null literal deserializes to
                // null and becomes an empty list.
                var list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                return list.Select(x => (x ?? string.Empty).Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
            }
            catch
            {
                // Malformed JSON or a non-array value is treated as empty rather than thrown, so
                // validation reports it as missing headlines, descriptions or keywords.
                return new List<string>();
            }
        }

        private Task LogAsync(PublishContext context, string action, object? request, AdsMutateResult mutate, long durationMs, int userId, string userName, AdsEntityLevel? level = AdsEntityLevel.Campaign, Guid? entityId = null)
        {
            // Every entry is marked LocalToPlatform. EntityId falls back to the campaign id when
            // none is given. RecordCount is 1 on success and 0 on failure, and the error message
            // is kept only for failures.
            return _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = context.Connection.Id,
                AdsAccountId = context.Account.Id,
                Platform = context.Campaign.Platform,
                Direction = AdsSyncDirection.LocalToPlatform,
                EntityLevel = level,
                EntityId = entityId ?? context.Campaign.Id,
                Action = action,
                RequestJson = SafeSerialize(request),
                ResponseJson = mutate.RawResponseJson,
                IsSuccess = mutate.Success,
                ErrorMessage = mutate.Success ? null : mutate.Message,
                PlatformErrorCode = mutate.PlatformErrorCode,
                DurationMs = durationMs,
                RecordCount = mutate.Success ? 1 : 0,
                CreatedBy = userId,
                CreatedByUserName = userName
            });
        }

        private static string? SafeSerialize(object? payload)
        {
            // A null payload gives a null RequestJson.
            if (payload == null)
            {
                return null;
            }
            try
            {
                // A serialization error gives a null RequestJson instead of failing the log write
                // after the platform call has already happened.
                return JsonConvert.SerializeObject(payload);
            }
            catch
            {
                return null;
            }
        }

        private static AdsPublishResult Failed(string message)
        {
            // The shared shape for early refusals, with no platform error code and no external
            // ids.
            return new AdsPublishResult { Result = Result.Error, Message = message };
        }

        /// <summary>Dữ liệu chiến dịch đã nạp để đẩy hoặc điều khiển trên nền tảng.</summary>
        private sealed class PublishContext
        {
            /// <summary>
            /// LoadContextAsync sets all three init-only properties before it returns a context, so
            /// the null! defaults are never read.
            /// </summary>
            public AdsCampaign Campaign { get; init; } = null!;
            public AdsAccount Account { get; init; } = null!;
            public AdsConnection Connection { get; init; } = null!;
            /// <summary>
            /// Empty when the context was loaded with includeChildren false.
            /// </summary>
            public List<PublishGroupNode> Groups { get; } = new();
        }

        private sealed class PublishGroupNode
        {
            /// <summary>
            /// A group together with the children and parsed targeting that validation and the
            /// publish request need.
            /// </summary>
            public AdsGroup Group { get; init; } = null!;
            public AdsTargeting? Targeting { get; set; }
            /// <summary>
            /// Creatives as resolved through the group's items; the same creative can appear more
            /// than once.
            /// </summary>
            public List<AdsCreative> Creatives { get; set; } = new();
            /// <summary>
            /// Trimmed lists parsed from the targeting JSON; empty when the group has no targeting
            /// row.
            /// </summary>
            public List<string> Keywords { get; set; } = new();
            public List<string> LocationIds { get; set; } = new();
            public List<string> LanguageIds { get; set; } = new();
        }
    }
}
