/*
 * Keeps each campaign's ad schedule slots as local rows that users edit as drafts, and moves them
 * to and from an ad platform through an adapter picked by the campaign's platform. Edits, deletes,
 * bid changes and templates only write local rows and set their sync status. ApplyCoreAsync
 * fetches the platform schedule, diffs it against local rows, sends the mutate batch (optionally
 * validate-only), stores returned ids and then re-reads through the sync path.
 * SyncFromPlatformCoreAsync upserts remote slots by ExternalId, soft-deletes rows gone from the
 * platform and records drift on the campaign through CompareForDrift and SaveDriftAsync. Bulk and
 * reconcile methods walk campaigns one at a time and turn per-campaign problems into result rows,
 * while platform calls are recorded in the sync log through LogAsync.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Implementation của <see cref="IAdsScheduleService"/>: khung giờ chạy của từng chiến dịch.
    ///
    /// Lịch được sửa dưới dạng nháp trong LADA, có thể kiểm tra trước (`validate_only`)
    /// rồi mới áp thật; sau khi áp thì đọc lại từ nền tảng để ghi nhận.
    /// </summary>
    public class AdsScheduleService : IAdsScheduleService
    {
        /// <summary>
        /// Schedule rows are soft-deleted through IsDeleted, and every query on this repository in
        /// the class filters on !IsDeleted, so a deleted row is invisible to reads, diffs, drift
        /// checks and error stamping alike.
        /// </summary>
        private readonly IRepository<AdsSchedule> _scheduleRepository;
        /// <summary>
        /// Besides lookups, this repository is written by SaveDriftAsync, which stores the
        /// campaign-level SyncStatus and the OutOfSyncDetailJson drift list.
        /// </summary>
        private readonly IRepository<AdsCampaign> _campaignRepository;
        /// <summary>
        /// TryGetAdapter can return null for a platform with no adapter; every path that needs an
        /// adapter checks for null before calling it, and GetViewByCampaignAsync turns a missing
        /// adapter into all-false capability flags.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        /// <summary>
        /// Receives one AdsSyncLogEntry per LogAsync call: sync and reconcile fetches, failed
        /// apply-time fetches, and every mutate attempt whether it succeeded or not.
        /// </summary>
        private readonly IAdsSyncLogService _syncLogService;
        private readonly ILogger<AdsScheduleService> _logger;

        /// <summary>
        /// The endpoint and action strings are only written into sync log entries as labels;
        /// nothing in this class uses them to route a call, so renaming one only changes how
        /// existing log rows group.
        /// </summary>
        private const string ScheduleEndpoint = "GoogleAdsService.Search/campaign_criterion";
        /// <summary>
        /// SyncAction and ScheduleEndpoint are also the default values of LogAsync's optional
        /// parameters, so a call that omits action or endpoint is logged as a schedule sync.
        /// </summary>
        private const string SyncAction = "SyncSchedules";
        private const string MutateEndpoint = "GoogleAdsService.Mutate/campaign_criterion";
        /// <summary>
        /// Preview and apply share one code path; the validateOnly flag picks which of these two
        /// action names goes into the log, which keeps dry runs apart from real writes in the log.
        /// </summary>
        private const string PreviewAction = "PreviewApplySchedules";
        private const string ApplyAction = "ApplySchedules";

        /// <summary>
        /// Trần số chiến dịch của một lô áp mẫu lịch. Giới hạn CỨNG chứ không chỉ
        /// trên màn hình: gọi API trực tiếp cũng không vượt được, để một lần bấm
        /// không thể tiêu hết quota hằng ngày của nền tảng.
        /// </summary>
        public const int MaxBulkCampaigns = 30;

        /// <summary>
        /// Trần của một lô KÉO lịch về. Lớn hơn mẫu lịch vì là thao tác ĐỌC: mỗi
        /// chiến dịch chỉ tốn một lần đọc lịch.
        /// </summary>
        public const int MaxBulkSyncCampaigns = 500;

        /// <summary>
        /// Used only by ReconcileCampaignAsync, so drift-detection fetches are logged apart from
        /// the user-triggered syncs that run the same fetch.
        /// </summary>
        private const string ReconcileAction = "ReconcileSchedules";

        public AdsScheduleService(
            IRepository<AdsSchedule> scheduleRepository,
            IRepository<AdsCampaign> campaignRepository,
            IAdsPlatformAdapterFactory adapterFactory,
            IAdsSyncLogService syncLogService,
            ILogger<AdsScheduleService> logger)
        {
            _scheduleRepository = scheduleRepository;
            _campaignRepository = campaignRepository;
            _adapterFactory = adapterFactory;
            _syncLogService = syncLogService;
            _logger = logger;
        }

        #region Đọc

        /// <summary>
        /// Results are sorted only after ToListAsync, in memory, because the ordering calls the
        /// local helper SortableDayOfWeek. Example: rows for Sunday 08:00, Monday 14:00 and Monday
        /// 09:30 come back as Monday 09:30, Monday 14:00, Sunday 08:00.
        /// </summary>
        public async Task<List<AdsScheduleItem>> GetByCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
        {
            var list = await _scheduleRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            // Sắp theo thứ trong tuần bắt đầu từ Thứ Hai (DayOfWeek dùng Chủ Nhật =
            // 0 nên không thể sắp trực tiếp), rồi đến giờ bắt đầu.
            return list
                .OrderBy(x => SortableDayOfWeek(x.DayOfWeek))
                .ThenBy(x => x.StartHour)
                .ThenBy(x => x.StartMinute)
                .Select(x => x.ToItem()!)
                .ToList();
        }

        public async Task<AdsScheduleViewResult> GetViewByCampaignAsync(
            Guid campaignId, CancellationToken cancellationToken = default)
        {
            // Items are loaded before the campaign is looked up, so a missing or deleted campaign
            // still returns its live schedule rows, with every flag left at its default.
            var result = new AdsScheduleViewResult
            {
                Items = await GetByCampaignAsync(campaignId, cancellationToken)
            };

            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            if (campaign is null) return result;

            // A campaign counts as published only when it has a non-blank ExternalId; apply and
            // sync use the same test to refuse drafts.
            result.IsCampaignPublished = !string.IsNullOrWhiteSpace(campaign.ExternalId);
            result.BiddingStrategy = campaign.BiddingStrategy;
            result.AccountTimeZone = campaign.AdsAccount?.TimeZone;
            result.AccountName = campaign.AdsAccount?.Name;
            // Comparing with == true turns a null account into false, so a campaign without an
            // account is not reported as a manager account.
            result.IsManagerAccount = campaign.AdsAccount?.IsManager == true;

            // With no adapter the capabilities are null, so the three Can/Supports flags become
            // false and BidModifierSupport falls back to Unknown, which makes
            // BuildBidModifierWarning return its default "could not determine" text.
            var capabilities = _adapterFactory.TryGetAdapter(campaign.Platform)?.GetCapabilities();
            result.CanFetchSchedules = capabilities?.CanFetchSchedules == true;
            result.CanEditSchedules = capabilities?.CanEditSchedules == true;
            result.SupportsValidateOnly = capabilities?.SupportsValidateOnly == true;
            result.BidModifierSupport = capabilities?.ClassifyScheduleBidModifier(campaign.BiddingStrategy)
                                        ?? AdsScheduleBidModifierSupport.Unknown;
            result.BidModifierWarning = BuildBidModifierWarning(result.BidModifierSupport, campaign.BiddingStrategy);

            // Khung chưa có ExternalId là chưa đẩy lên; khung đã có nhưng chưa ở
            // trạng thái đã đồng bộ cũng còn thay đổi chờ đẩy.
            result.HasPendingChanges = result.Items.Any(x =>
                string.IsNullOrWhiteSpace(x.ExternalId) ||
                x.SyncStatus != AdsSyncStatus.Synced);

            // DefaultIfEmpty makes Max safe on a campaign whose rows were never synced: the
            // sequence then holds only default(DateTimeOffset), and the check below turns that
            // back into null instead of reporting year 0001.
            result.LastSyncedAt = result.Items
                .Where(x => x.LastSyncedAt.HasValue)
                .Select(x => x.LastSyncedAt!.Value)
                .DefaultIfEmpty()
                .Max();
            if (result.LastSyncedAt == default(DateTimeOffset))
            {
                result.LastSyncedAt = null;
            }

            return result;
        }

        #endregion

        #region Đồng bộ từ nền tảng

        /// <summary>
        /// Public entry point: loads the campaign with its account and connection, then hands it to
        /// the shared core that the bulk pull also uses. ApplyCoreAsync calls this method to
        /// re-read the schedule after a real apply.
        /// </summary>
        public async Task<AdsScheduleSyncResult> SyncFromPlatformAsync(
            Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            if (campaign is null)
            {
                return Failed("Không tìm thấy chiến dịch.");
            }

            return await SyncFromPlatformCoreAsync(campaign, userId, userName, cancellationToken);
        }

        /// <summary>
        /// Guards run in a fixed order (account and connection, published, adapter, fetch
        /// capability, manager account), and each failure returns before any platform call or
        /// write. After a fetch it upserts, soft-deletes, logs, then recomputes drift so the
        /// campaign's drift label matches the rows just written.
        /// </summary>
        private async Task<AdsScheduleSyncResult> SyncFromPlatformCoreAsync(
            AdsCampaign campaign, int userId, string userName, CancellationToken cancellationToken)
        {
            var campaignId = campaign.Id;
            var account = campaign.AdsAccount;
            // Only null references are checked here; the IsDeleted and IsActive flags of account
            // and connection are checked in SkipReasonFor, which the bulk pull runs before calling
            // this core.
            if (account?.AdsConnection is null)
            {
                return Failed("Chiến dịch chưa gắn tài khoản quảng cáo hoặc kết nối đã bị xoá.");
            }

            if (string.IsNullOrWhiteSpace(campaign.ExternalId))
            {
                return Failed($"Chiến dịch \"{campaign.Name}\" chưa được đẩy lên nền tảng nên chưa có lịch quảng cáo để đồng bộ.");
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter is null)
            {
                return Failed($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
            }

            // Capabilities are asked for on every call rather than stored, so adapter-level
            // support decides each request.
            if (!adapter.GetCapabilities().CanFetchSchedules)
            {
                return Failed($"Nền tảng {campaign.Platform} chưa hỗ trợ đọc lịch quảng cáo.");
            }

            // Triệu chứng cần chặn sớm: MCC không chứa lịch quảng cáo, dùng tài
            // khoản này thì nhận về 0 khung giờ rồi tưởng chiến dịch chạy 24/7.
            if (account.IsManager)
            {
                return Failed($"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa lịch quảng cáo. " +
                              "Hãy chọn một tài khoản quảng cáo nằm dưới nó.");
            }

            // The stopwatch covers only the platform fetch, not the database writes that follow,
            // and it is stopped on both the error and the success path before its value is logged.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            List<AdsScheduleDto> remote;
            try
            {
                remote = await adapter.FetchSchedulesAsync(
                    account.AdsConnection, account.ExternalId, campaign.ExternalId, cancellationToken);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                // The adapter may put a platform error code into the exception's Data under
                // "PlatformErrorCode"; a missing or blank value is logged as null so empty codes
                // don't appear in the log.
                var errorCode = ex.Data["PlatformErrorCode"] as string;
                await LogAsync(campaign, account, success: false, error: ex.Message,
                    platformErrorCode: string.IsNullOrWhiteSpace(errorCode) ? null : errorCode,
                    durationMs: stopwatch.ElapsedMilliseconds, recordCount: 0, userId, userName, ex.ToString(),
                    action: SyncAction, endpoint: ScheduleEndpoint);

                _logger.LogError(ex, "Đồng bộ lịch quảng cáo thất bại cho chiến dịch {CampaignId}", campaignId);
                // On a failed fetch, no schedule row is added or removed; instead each live row of
                // the campaign gets the error text in LastErrorMessage, which ApplySchedule clears
                // on the next successful sync.
                await MarkErrorAsync(campaignId, ex.Message, userId, userName, cancellationToken);

                return Failed("Không đọc được lịch quảng cáo từ nền tảng: " + ex.Message);
            }

            stopwatch.Stop();
            // TotalCount is the number of remote slots; CreatedCount, UpdatedCount and
            // RemovedCount are added up below as rows are written.
            var result = new AdsScheduleSyncResult { TotalCount = remote.Count };
            // One timestamp for the whole pass, so every row touched by this sync shares the same
            // LastSyncedAt and UpdatedTime.
            var now = DateTimeOffset.Now;

            // Loaded once and reused for both matching and removal; it includes local drafts with
            // no ExternalId, which never match a platform id here and are kept by the removal
            // filter.
            var existingList = await _scheduleRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            foreach (var dto in remote)
            {
                // Remote slots are matched to local rows only by ExternalId, not by day or time; a
                // remote slot whose id is unknown locally becomes a new row even if a draft covers
                // the same window.
                var entity = existingList.FirstOrDefault(x => x.ExternalId == dto.ExternalId);
                if (entity is null)
                {
                    // BuildSchedule creates the row already marked Synced, with LastSyncedAt set,
                    // because its values come straight from the platform.
                    await _scheduleRepository.InsertAsync(BuildSchedule(dto, campaign, now, userId, userName));
                    result.CreatedCount++;
                }
                else
                {
                    // ApplySchedule overwrites every schedule field with the platform values and
                    // sets Synced, so an unpushed local edit on a matched row is lost; that is why
                    // the bulk pull skips campaigns that still have OutOfSync rows.
                    ApplySchedule(entity, dto, now, userId, userName);
                    await _scheduleRepository.UpdateAsync(entity);
                    result.UpdatedCount++;
                }
            }

            // Xoá mềm khung giờ không còn trên nền tảng: nếu không thì lịch ở LADA
            // mãi là kết quả hợp lại của mọi lần đồng bộ, không bao giờ đúng với nền
            // tảng.
            var remoteIds = remote.Select(x => x.ExternalId).ToHashSet(StringComparer.Ordinal);
            // Only rows that were on the platform (non-blank ExternalId) and whose id is absent
            // from this fetch are removed. Example: local rows with ids "1" and "2" plus a draft
            // with none, remote returns only "1": "1" is updated, "2" is soft-deleted, the draft
            // stays.
            var removed = existingList
                .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId) && !remoteIds.Contains(x.ExternalId!))
                .ToList();
            foreach (var entity in removed)
            {
                entity.IsDeleted = true;
                entity.UpdatedTime = now;
                entity.UpdatedBy = userId;
                entity.UpdatedByUserName = userName;
                await _scheduleRepository.UpdateAsync(entity);
                result.RemovedCount++;
            }

            // The success entry is written after the row writes and before the drift pass, with
            // recordCount equal to the number of remote slots.
            await LogAsync(campaign, account, success: true, error: null, platformErrorCode: null,
                durationMs: stopwatch.ElapsedMilliseconds, recordCount: remote.Count, userId, userName, null,
                action: SyncAction, endpoint: ScheduleEndpoint);

            // Sau khi kéo về xong, chạy luôn lượt so sánh để nhãn lệch của chiến
            // dịch được cập nhật ngay.
            var local = await LoadLocalAsync(campaignId, cancellationToken);
            // Runs on the freshly reloaded rows, so slots just inserted or updated are part of the
            // comparison; drafts without an ExternalId are left out inside CompareForDrift.
            var drift = CompareForDrift(local.Select(ToSlot), remote.Select(ToSlot));
            // Updates the campaign's own SyncStatus and drift JSON; the bulk pull reads
            // RemainingDriftCount to decide whether the campaign counts as in sync.
            await SaveDriftAsync(campaign, drift);
            result.RemainingDriftCount = drift.Count;

            result.Result = Lada.Framework.DTO.Result.SUCCESS;
            // An empty remote list is reported as a campaign running all week rather than as an
            // error, and the removed count is only mentioned when old rows were actually dropped.
            result.Message = remote.Count == 0
                ? "Nền tảng không có khung giờ nào cho chiến dịch này: chiến dịch chạy cả tuần 24/7." +
                  (result.RemovedCount > 0 ? $" Đã bỏ {result.RemovedCount} khung giờ cũ không còn trên nền tảng." : string.Empty)
                : $"Đã đồng bộ {remote.Count} khung giờ: thêm {result.CreatedCount}, cập nhật {result.UpdatedCount}, bỏ {result.RemovedCount}.";
            // Always appended, so the message ends either with the matched note or with the count
            // of drift items still left.
            result.Message += drift.Count == 0
                ? " Đã khớp với nền tảng."
                : $" Vẫn còn {drift.Count} khung lệch sau khi kéo về.";

            return result;
        }

        #endregion

        #region Create / Update / Delete (nháp trong LADA)

        /// <summary>
        /// Id == Guid.Empty means create; any other Id must be a live row of the model's campaign.
        /// The whole schedule, with this slot in its new state, is validated before anything is
        /// written, so a rejected save leaves every row untouched.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdateAsync(
            AdsScheduleModel model, int userId, string userName, CancellationToken cancellationToken = default)
        {
            if (model is null)
            {
                return LocalFailed("Thiếu dữ liệu khung giờ.");
            }

            var campaign = await LoadCampaignAsync(model.AdsCampaignId, cancellationToken);
            if (campaign is null)
            {
                return LocalFailed("Không tìm thấy chiến dịch.");
            }

            var local = await LoadLocalAsync(model.AdsCampaignId, cancellationToken);
            // The row is looked up only among live rows of the model's campaign, so an Id
            // belonging to another campaign or a deleted row fails with "not found" instead of
            // being moved.
            var entity = model.Id == Guid.Empty
                ? null
                : local.FirstOrDefault(x => x.Id == model.Id);
            if (model.Id != Guid.Empty && entity is null)
            {
                return LocalFailed("Không tìm thấy khung giờ cần sửa (có thể đã bị xoá).");
            }

            // Tất cả khung giờ của chiến dịch, coi phần đang sửa là trạng thái mới:
            // mọi lỗi được báo một lần sau khi bấm Lưu.
            var slots = local
                .Where(x => x.Id != model.Id)
                .Select(ToSlot)
                .ToList();
            // The candidate slot keeps the existing ExternalId when editing, and gets a null
            // LocalId when creating because no row exists yet; the Where above already dropped the
            // old version of the edited row so it is not validated against itself.
            slots.Add(new AdsScheduleSlot
            {
                LocalId = model.Id == Guid.Empty ? null : model.Id,
                ExternalId = entity?.ExternalId,
                DayOfWeek = model.DayOfWeek,
                StartHour = model.StartHour,
                StartMinute = model.StartMinute,
                EndHour = model.EndHour,
                EndMinute = model.EndMinute,
                BidModifier = model.BidModifier
            });

            // AdsScheduleDiff.Validate returns a list of messages; a non-empty list fails the save
            // with all messages joined by spaces, so the user sees every problem at once.
            var problems = AdsScheduleDiff.Validate(slots);
            if (problems.Count > 0)
            {
                return LocalFailed(string.Join(" ", problems));
            }

            var now = DateTimeOffset.Now;
            if (entity is null)
            {
                // New rows start with no ExternalId and Status Draft; ApplyModel then copies the
                // fields and, because ExternalId is blank, MarkOutOfSync sets SyncStatus to
                // PendingCreate.
                entity = new AdsSchedule
                {
                    Id = Guid.NewGuid(),
                    AdsCampaignId = campaign.Id,
                    AdsAccountId = campaign.AdsAccountId,
                    Platform = campaign.Platform,
                    ExternalId = null,
                    Status = AdsEntityStatus.Draft,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
                ApplyModel(entity, model, now, userId, userName);
                await _scheduleRepository.InsertAsync(entity);
                return LocalSuccess($"Đã lưu nháp khung giờ {DescribeSlot(entity)}. " +
                                    "Bấm \"Đẩy lên nền tảng\" để áp dụng thật.");
            }

            // Editing keeps the row's ExternalId, so MarkOutOfSync marks it OutOfSync when it was
            // already on the platform, or leaves it PendingCreate when it never was.
            ApplyModel(entity, model, now, userId, userName);
            await _scheduleRepository.UpdateAsync(entity);
            return LocalSuccess($"Đã lưu nháp khung giờ {DescribeSlot(entity)}. " +
                                "Thay đổi chỉ có hiệu lực sau khi đẩy lên nền tảng.");
        }

        /// <summary>
        /// Soft-deletes one live row by Id; nothing is sent to the platform. The returned message
        /// differs for rows that were already pushed, telling the user the slot stays on the
        /// platform until they push.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(
            Guid id, int userId, string userName, CancellationToken cancellationToken = default)
        {
            var entity = await _scheduleRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);
            if (entity is null)
            {
                return LocalFailed("Không tìm thấy khung giờ cần xoá.");
            }

            var label = DescribeSlot(entity);
            // Read before IsDeleted is set; only this flag picks which of the two messages is
            // returned.
            var wasOnPlatform = !string.IsNullOrWhiteSpace(entity.ExternalId);

            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
            await _scheduleRepository.UpdateAsync(entity);

            return LocalSuccess(wasOnPlatform
                ? $"Đã xoá khung giờ {label} khỏi LADA. Khung giờ này VẪN CÒN trên nền tảng cho tới khi bạn bấm \"Đẩy lên nền tảng\"."
                : $"Đã xoá khung giờ nháp {label}.");
        }

        /// <summary>
        /// A null bidModifier clears the adjustment. Any value given must lie in [0.1, 10.0]
        /// inclusive: 0.1 and 10 are accepted, while 0, 0.05 and 10.5 are refused before anything
        /// is written.
        /// </summary>
        public async Task<BaseResult> SetBidModifierAsync(
            Guid id, decimal? bidModifier, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var entity = await _scheduleRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);
            if (entity is null)
            {
                return LocalFailed("Không tìm thấy khung giờ.");
            }

            // Nền tảng chỉ chấp nhận hệ số trong [0.1, 10]; chặn ngay khi lưu thay
            // vì để nền tảng từ chối lúc đẩy lên.
            if (bidModifier is { } requested
                && (requested < 0.1m ||
                    requested > 10.0m))
            {
                return LocalFailed(
                    $"Hệ số giá thầu {requested} nằm ngoài khoảng nền tảng cho phép " +
                    $"({0.1m}–{10.0m}, " +
                    "tức -90% đến +900%). Muốn không điều chỉnh thì để trống, đừng đặt 0.");
            }

            // The old value is kept only to show the before and after percentages in the returned
            // message.
            var previous = entity.BidModifier;
            var now = DateTimeOffset.Now;
            entity.BidModifier = bidModifier;
            // Only the bid modifier changes, but the row still goes through MarkOutOfSync, so it
            // shows up as a pending change until the next push.
            MarkOutOfSync(entity, now, userId, userName);
            await _scheduleRepository.UpdateAsync(entity);

            return LocalSuccess(
                $"Đã đổi giá thầu khung {DescribeSlot(entity)}: " +
                $"{AdsMappingProfile.FormatBidModifierPercent(previous)} → " +
                $"{AdsMappingProfile.FormatBidModifierPercent(bidModifier)}"
                + (bidModifier.HasValue ? string.Empty : " (xoá điều chỉnh)")
                + ". Chỉ có hiệu lực sau khi đẩy lên nền tảng.");
        }

        #endregion

        #region Áp lịch lên nền tảng

        /// <summary>
        /// Dry run: same path as a real apply, but the mutate request is sent with validateOnly
        /// true and no local row is changed.
        /// </summary>
        public Task<AdsScheduleApplyResult> PreviewApplyAsync(
            Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            return ApplyCoreAsync(campaignId, userId, userName, validateOnly: true, cancellationToken);
        }

        public Task<AdsScheduleApplyResult> ApplyToPlatformAsync(
            Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            return ApplyCoreAsync(campaignId, userId, userName, validateOnly: false, cancellationToken);
        }

        /// <summary>
        /// Steps run in order: guards, fetch the current platform schedule, diff it with local
        /// rows, stop early on invalid or empty diffs, send the mutate batch, then, for a real
        /// apply only, write back ids and status and re-read through SyncFromPlatformAsync. Every
        /// failure comes back as a result object rather than an exception.
        /// </summary>
        private async Task<AdsScheduleApplyResult> ApplyCoreAsync(
            Guid campaignId, int userId, string userName, bool validateOnly, CancellationToken cancellationToken)
        {
            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            if (campaign is null)
            {
                return ApplyFailed("Không tìm thấy chiến dịch.", validateOnly);
            }

            var account = campaign.AdsAccount;
            if (account?.AdsConnection is null)
            {
                return ApplyFailed("Chiến dịch chưa gắn tài khoản quảng cáo hoặc kết nối đã bị xoá.", validateOnly);
            }

            if (string.IsNullOrWhiteSpace(campaign.ExternalId))
            {
                return ApplyFailed($"Chiến dịch \"{campaign.Name}\" chưa được đẩy lên nền tảng nên chưa thể áp lịch. " +
                                   "Hãy đẩy chiến dịch lên trước.", validateOnly);
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter is null)
            {
                return ApplyFailed($"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.", validateOnly);
            }

            // Editing support is checked for both preview and apply; dry-run support is checked on
            // top only for preview, so an adapter without validate-only can still apply for real.
            var capabilities = adapter.GetCapabilities();
            if (!capabilities.CanEditSchedules)
            {
                return ApplyFailed($"{capabilities.DisplayName} chưa hỗ trợ sửa lịch quảng cáo từ LADA.", validateOnly);
            }

            if (validateOnly && !capabilities.SupportsValidateOnly)
            {
                return ApplyFailed(
                    $"{capabilities.DisplayName} không hỗ trợ kiểm tra trước khi ghi (dry-run) nên không xem trước được trên nền tảng.",
                    validateOnly);
            }

            // Checked after the capability checks and before the fetch, so a manager account never
            // reaches the platform here.
            if (account.IsManager)
            {
                return ApplyFailed($"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa lịch quảng cáo. " +
                                   "Hãy chọn một tài khoản quảng cáo nằm dưới nó.", validateOnly);
            }

            // Đọc lịch hiện tại trên nền tảng trước khi ghi để so với lịch trong LADA.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The diff is always built against a fresh fetch, so changes made directly on the
            // platform since the last sync are seen before anything is written.
            List<AdsScheduleDto> remote;
            try
            {
                remote = await adapter.FetchSchedulesAsync(
                    account.AdsConnection, account.ExternalId, campaign.ExternalId, cancellationToken);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // A failed fetch is logged under the preview or apply action name, with the fetch
                // endpoint, and nothing is sent to the platform after it.
                await LogAsync(campaign, account, success: false, error: ex.Message,
                    platformErrorCode: ex.Data["PlatformErrorCode"] as string,
                    durationMs: stopwatch.ElapsedMilliseconds, recordCount: 0, userId, userName, ex.ToString(),
                    action: validateOnly ? PreviewAction : ApplyAction, endpoint: ScheduleEndpoint);
                _logger.LogError(ex, "Đọc lịch nền tảng trước khi áp lịch thất bại cho chiến dịch {CampaignId}", campaignId);

                return ApplyFailed("Không đọc được lịch hiện tại từ nền tảng nên chưa thể so sánh: " + ex.Message,
                    validateOnly);
            }

            stopwatch.Stop();
            // These row instances are kept and later written back for created and updated
            // operations, matched by LocalId against the diff's operations.
            var localList = await LoadLocalAsync(campaignId, cancellationToken);
            // Both sides become AdsScheduleSlot so the diff works on one shape; local slots carry
            // LocalId and remote slots do not.
            var diff = AdsScheduleDiff.Build(localList.Select(ToSlot).ToList(), remote.Select(ToSlot).ToList());

            // The diff details are copied into the result before the validity and change checks,
            // so even a refused or no-op call shows the summary, operations, validation errors and
            // bid warning.
            var result = new AdsScheduleApplyResult
            {
                IsPreview = validateOnly,
                HasChanges = diff.HasChanges,
                Summary = diff.Summary,
                Operations = diff.Descriptions,
                ValidationErrors = diff.Errors,
                BidModifierWarning = BuildBidModifierWarning(
                    capabilities.ClassifyScheduleBidModifier(campaign.BiddingStrategy),
                    campaign.BiddingStrategy)
            };

            // An invalid local schedule stops here with FAIL and nothing sent; the errors are in
            // ValidationErrors for the caller to show.
            if (!diff.IsValid)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = "Lịch trong LADA còn lỗi nên chưa gửi gì lên nền tảng. Hãy sửa các lỗi bên dưới.";
                return result;
            }

            // No differences: reported as success and PlatformAccepted without calling the mutate
            // endpoint, for preview and real apply alike, and no row is changed.
            if (!diff.HasChanges)
            {
                result.Result = Lada.Framework.DTO.Result.SUCCESS;
                result.PlatformAccepted = true;
                result.Message = diff.Summary;
                result.Items = await GetByCampaignAsync(campaignId, cancellationToken);
                return result;
            }

            // The request carries every operation from the diff in one batch for the campaign's
            // platform account and campaign ids.
            var request = new AdsScheduleApplyRequest
            {
                ExternalAccountId = account.ExternalId,
                ExternalCampaignId = campaign.ExternalId,
                Operations = diff.AllOperations
            };

            // Timed separately from the earlier fetch so the logged duration is for the mutate
            // call alone.
            var mutateWatch = System.Diagnostics.Stopwatch.StartNew();
            AdsMutateResult mutate;
            try
            {
                mutate = await adapter.ApplySchedulesAsync(account.AdsConnection, request, validateOnly, cancellationToken);
            }
            catch (Exception ex)
            {
                mutateWatch.Stop();
                // The request JSON is logged even when the call throws, so the batch that failed
                // can be inspected from the log.
                await LogAsync(campaign, account, success: false, error: ex.Message,
                    platformErrorCode: ex.Data["PlatformErrorCode"] as string,
                    durationMs: mutateWatch.ElapsedMilliseconds, recordCount: 0, userId, userName, ex.ToString(),
                    direction: AdsSyncDirection.Push, action: validateOnly ? PreviewAction : ApplyAction,
                    endpoint: MutateEndpoint, requestJson: BuildRequestLog(request, diff, validateOnly));
                _logger.LogError(ex, "{Action} lịch quảng cáo thất bại cho chiến dịch {CampaignId}",
                    validateOnly ? "Kiểm tra" : "Áp", campaignId);

                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = validateOnly
                    ? "Nền tảng không kiểm tra được lô thay đổi này: " + ex.Message
                    : "Đẩy lịch lên nền tảng thất bại: " + ex.Message;
                return result;
            }

            mutateWatch.Stop();
            // Logged for both outcomes; recordCount is the operation count only when the platform
            // accepted the batch, otherwise 0.
            await LogAsync(campaign, account, success: mutate.Success,
                error: mutate.Success ? null : mutate.Message, platformErrorCode: mutate.PlatformErrorCode,
                durationMs: mutateWatch.ElapsedMilliseconds,
                recordCount: mutate.Success ? diff.OperationCount : 0, userId, userName, mutate.RawResponseJson,
                direction: AdsSyncDirection.Push, action: validateOnly ? PreviewAction : ApplyAction,
                endpoint: MutateEndpoint, requestJson: BuildRequestLog(request, diff, validateOnly));

            // A rejected batch leaves every local row as it was and returns the platform's message
            // and error code.
            if (!mutate.Success)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = mutate.Message;
                result.PlatformErrorCode = mutate.PlatformErrorCode;
                return result;
            }

            if (validateOnly)
            {
                // Xem trước: không ghi gì vào LADA, chỉ trả về nền tảng đồng ý hay không.
                result.Result = Lada.Framework.DTO.Result.SUCCESS;
                // Set only after the platform accepted the dry run; Items is the current local
                // schedule, unchanged by the preview.
                result.PlatformAccepted = true;
                result.Message = mutate.Message;
                result.Items = await GetByCampaignAsync(campaignId, cancellationToken);
                return result;
            }

            // Áp thật: nối Id nền tảng mới cho khung vừa tạo (để lần sau sync hoặc sửa
            // tiếp vẫn trúng đúng khung), rồi đánh dấu các khung đã đụng vào.
            var now = DateTimeOffset.Now;
            // Created slots are matched to returned ids by WindowKey. Operations without a
            // LocalId, whose key has no returned id, or whose row is no longer in localList are
            // skipped and keep their previous state.
            foreach (var op in diff.Creates)
            {
                if (op.LocalId is null) continue;
                if (!mutate.ExternalScheduleIds.TryGetValue(op.Slot.WindowKey, out var externalId)) continue;

                var created = localList.FirstOrDefault(x => x.Id == op.LocalId.Value);
                if (created is null) continue;

                // Storing the platform id turns the draft into an Active, Synced row, so the
                // re-read below matches it by ExternalId instead of inserting a second copy.
                created.ExternalId = externalId;
                created.Status = AdsEntityStatus.Active;
                created.SyncStatus = AdsSyncStatus.Synced;
                created.LastSyncedAt = now;
                created.LastErrorMessage = null;
                created.UpdatedTime = now;
                created.UpdatedBy = userId;
                created.UpdatedByUserName = userName;
                await _scheduleRepository.UpdateAsync(created);
            }

            // Updated rows already hold the values that were sent, so only their sync bookkeeping
            // changes: Synced, LastSyncedAt and a cleared error.
            foreach (var op in diff.Updates)
            {
                if (op.LocalId is null) continue;

                var updated = localList.FirstOrDefault(x => x.Id == op.LocalId.Value);
                if (updated is null) continue;

                updated.SyncStatus = AdsSyncStatus.Synced;
                updated.LastSyncedAt = now;
                updated.LastErrorMessage = null;
                updated.UpdatedTime = now;
                updated.UpdatedBy = userId;
                updated.UpdatedByUserName = userName;
                await _scheduleRepository.UpdateAsync(updated);
            }

            // Đọc lại lịch từ nền tảng để xác nhận kết quả vừa áp.
            var reread = await SyncFromPlatformAsync(campaignId, userId, userName, cancellationToken);

            // The apply is reported as success even if the re-read fails, because the platform
            // already accepted the batch; the message says whether the result could be confirmed.
            result.Result = Lada.Framework.DTO.Result.SUCCESS;
            result.Items = await GetByCampaignAsync(campaignId, cancellationToken);
            result.Message = mutate.Message + " " + (reread.Result == Lada.Framework.DTO.Result.SUCCESS
                ? "Đã đọc lại lịch từ nền tảng để xác nhận: " + reread.Message
                : "Nhưng đọc lại lịch từ nền tảng chưa được nên chưa xác nhận được kết quả: " + reread.Message);

            return result;
        }

        /// <summary>
        /// Single-campaign, local-only template apply: the template is looked up, expanded and
        /// validated first, and only a valid schedule replaces the campaign's rows. Nothing is
        /// pushed; the caller applies separately.
        /// </summary>
        public async Task<BaseResult> ApplyTemplateAsync(
            Guid campaignId, string templateKey, decimal? bidModifier, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var template = AdsScheduleTemplates.Find(templateKey);
            if (template is null)
            {
                return LocalFailed("Không tìm thấy mẫu lịch \"" + templateKey + "\".");
            }

            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            if (campaign is null)
            {
                return LocalFailed("Không tìm thấy chiến dịch.");
            }

            // Built from the same helper the bulk path uses, so the single and bulk template
            // applies produce the same slots for the same template and percentage.
            var slots = BuildTemplateSlots(template, bidModifier);
            var problems = AdsScheduleDiff.Validate(slots);
            if (problems.Count > 0)
            {
                return LocalFailed(string.Join(" ", problems));
            }

            // The returned count covers only removed rows; the message below reports the
            // template's slot count as the number created.
            var removedCount = await ReplaceLocalScheduleAsync(campaign, slots, userId, userName, cancellationToken);
            return LocalSuccess(BuildTemplateMessage(template, removedCount, slots.Count));
        }

        /// <summary>
        /// Thay lịch chạy của một chiến dịch bằng một mẫu: khung đã có đúng vị trí
        /// trong mẫu được giữ lại (cập nhật giá thầu), các khung cũ còn lại bị xoá
        /// mềm, khung mẫu còn thiếu được tạo mới. Trả về số khung cũ đã xoá.
        ///
        /// Chỉ chạm LADA: khung xoá vẫn còn trên nền tảng cho tới khi được đẩy lên,
        /// cùng cơ chế với bấm xoá một khung riêng lẻ.
        /// </summary>
        private async Task<int> ReplaceLocalScheduleAsync(
            AdsCampaign campaign, List<AdsScheduleSlot> slots, int userId, string userName,
            CancellationToken cancellationToken)
        {
            var now = DateTimeOffset.Now;
            var existing = await LoadLocalAsync(campaign.Id, cancellationToken);

            // Template slots are keyed by WindowKey and a repeated key keeps only its first slot.
            // Example: two template slots with the same window but bids 1.2 and 1.5 give one
            // wanted entry with 1.2.
            var wanted = slots
                .GroupBy(x => x.WindowKey, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Records windows already matched to an existing row, so a second row with the same
            // window is deleted instead of kept, and the creation loop skips matched windows.
            var keptWindows = new HashSet<string>(StringComparer.Ordinal);
            var removedCount = 0;

            foreach (var schedule in existing)
            {
                // The row's window key is built through ToSlot so it is computed the same way as
                // for the template slots.
                var window = ToSlot(schedule).WindowKey;
                // Vị trí có trong mẫu: chỉ giữ một khung, các khung trùng vị trí
                // còn lại bị xoá.
                if (wanted.TryGetValue(window, out var slot) && keptWindows.Add(window))
                {
                    // A kept row takes the template's bid modifier, keeps its ExternalId and
                    // times, and goes through MarkOutOfSync so it is marked for the next push.
                    schedule.BidModifier = slot.BidModifier;
                    MarkOutOfSync(schedule, now, userId, userName);
                    await _scheduleRepository.UpdateAsync(schedule);
                    continue;
                }

                // Rows outside the template, and repeats of a window already kept, are
                // soft-deleted even when they exist on the platform. Example: existing Mon 9–12
                // twice and Tue 9–12, template Mon 9–12 and Wed 9–12: one Mon kept, the other Mon
                // and Tue removed (count 2), Wed created.
                schedule.IsDeleted = true;
                schedule.UpdatedTime = now;
                schedule.UpdatedBy = userId;
                schedule.UpdatedByUserName = userName;
                await _scheduleRepository.UpdateAsync(schedule);
                removedCount++;
            }

            // Chỉ tạo khung mà chiến dịch thật sự chưa có: khung đã có giữ nguyên
            // ExternalId, nên lần đẩy tiếp theo sẽ cập nhật tại chỗ thay vì xoá đi
            // tạo lại.
            foreach (var slot in wanted.Values.Where(x => !keptWindows.Contains(x.WindowKey)))
            {
                // New rows are drafts with no ExternalId and SyncStatus PendingCreate; created and
                // updated audit fields share the same timestamp and user.
                var entity = new AdsSchedule
                {
                    Id = Guid.NewGuid(),
                    AdsCampaignId = campaign.Id,
                    AdsAccountId = campaign.AdsAccountId,
                    Platform = campaign.Platform,
                    ExternalId = null,
                    DayOfWeek = slot.DayOfWeek,
                    StartHour = slot.StartHour,
                    StartMinute = slot.StartMinute,
                    EndHour = slot.EndHour,
                    EndMinute = slot.EndMinute,
                    BidModifier = slot.BidModifier,
                    Status = AdsEntityStatus.Draft,
                    SyncStatus = AdsSyncStatus.PendingCreate,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName,
                    UpdatedTime = now,
                    UpdatedBy = userId,
                    UpdatedByUserName = userName
                };

                await _scheduleRepository.InsertAsync(entity);
            }

            return removedCount;
        }

        /// <summary>
        /// replacedCount only adds a sentence when above zero. Example: 2 removed and 5 template
        /// slots give "Đã xoá 2 khung giờ cũ. Đã tạo 5 khung giờ theo mẫu …" plus the push
        /// reminder; 0 slots gives the empty-schedule, runs-24/7 text instead.
        /// </summary>
        private static string BuildTemplateMessage(
            AdsScheduleTemplate template, int replacedCount, int newCount)
        {
            var replaced = replacedCount > 0 ? $"Đã xoá {replacedCount} khung giờ cũ. " : string.Empty;
            var created = newCount == 0
                ? "Lịch giờ đang rỗng, nghĩa là chiến dịch chạy cả tuần 24/7."
                : $"Đã tạo {newCount} khung giờ theo mẫu \"{template.Name}\".";
            return replaced + created + " Thay đổi chỉ có hiệu lực sau khi đẩy lên nền tảng.";
        }

        #endregion

        #region Áp mẫu cho **nhiều** chiến dịch

        /// <summary>
        /// Checks the batch and the template once, then handles campaigns one after another.
        /// validateOnly only matters when pushToPlatform is true: without a push, the run just
        /// saves drafts and IsPreview is false.
        /// </summary>
        public async Task<AdsScheduleBulkResult> ApplyTemplateToManyAsync(
            List<Guid> campaignIds, string templateKey, decimal? bidModifier,
            bool pushToPlatform, bool validateOnly, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var result = new AdsScheduleBulkResult
            {
                IsPreview = pushToPlatform && validateOnly,
                TemplateKey = templateKey
            };

            // Duplicates are removed before the size check, but Guid.Empty is not filtered here,
            // so an empty id goes through the per-campaign lookup and is reported as not found.
            var ids = (campaignIds ?? [])
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = "Chưa chọn chiến dịch nào.";
                return result;
            }

            // The cap is applied after de-duplication. Example: 31 ids containing one duplicate
            // become 30 and pass; 31 distinct ids are refused with nothing written.
            if (ids.Count > MaxBulkCampaigns)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = $"Một lô chỉ áp được tối đa {MaxBulkCampaigns} chiến dịch " +
                                 $"(bạn đang chọn {ids.Count}). Giới hạn này để không tiêu hết quota " +
                                 "của nền tảng trong một lần và để bảng kết quả còn đọc được. Hãy chia thành nhiều lô nhỏ.";
                return result;
            }

            // Resolve + validate mẫu MỘT lần: khung ghép từ mẫu với % là như nhau
            // cho mọi chiến dịch trong lô.
            var template = AdsScheduleTemplates.Find(templateKey);
            // An unknown template key rejects the whole batch before any campaign is touched.
            if (template is null)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = "Không tìm thấy mẫu lịch \"" + templateKey + "\".";
                return result;
            }

            result.TemplateName = template.Name;

            // One slot list is built and validated for the whole batch and the same instance is
            // passed to every campaign; ReplaceLocalScheduleAsync only reads it.
            var slots = BuildTemplateSlots(template, bidModifier);
            var problems = AdsScheduleDiff.Validate(slots);
            if (problems.Count > 0)
            {
                result.Result = Lada.Framework.DTO.Result.FAIL;
                result.Message = "Mẫu lịch sau khi áp % giá thầu không hợp lệ nên chưa làm gì cả: " +
                                 string.Join(" ", problems);
                return result;
            }

            // Campaigns are processed one at a time; each result is added as soon as it is ready,
            // so a later campaign's exception does not drop earlier entries.
            foreach (var campaignId in ids)
            {
                try
                {
                    result.Items.Add(await ApplyTemplateToOneAsync(
                        campaignId, template, slots, pushToPlatform, validateOnly,
                        userId, userName, cancellationToken));
                }
                catch (Exception ex)
                {
                    // Một chiến dịch lỗi ngoài dự kiến không được làm mất kết quả của
                    // các chiến dịch đã xong trong lô.
                    _logger.LogError(ex, "Áp mẫu lịch {TemplateKey} thất bại cho chiến dịch {CampaignId} trong lô",
                        template.Key, campaignId);

                    // LoadCampaignNameAsync catches its own errors and returns a placeholder, so
                    // building this failure row cannot throw again from inside the catch block.
                    result.Items.Add(new AdsScheduleBulkItemResult
                    {
                        CampaignId = campaignId,
                        CampaignName = await LoadCampaignNameAsync(campaignId, cancellationToken),
                        Outcome = AdsScheduleBulkOutcome.Failed,
                        Message = "Lỗi ngoài dự kiến: " + ex.Message
                    });
                }
            }

            // Only failures make the batch FAIL; skipped campaigns count as neither success nor
            // failure. Example: 4 successes and 1 skip give SUCCESS.
            result.Result = result.FailedCount == 0 ? Lada.Framework.DTO.Result.SUCCESS : Lada.Framework.DTO.Result.FAIL;
            result.Message = BuildBulkMessage(result, template, pushToPlatform, validateOnly);
            return result;
        }

        /// <summary>
        /// Áp mẫu cho đúng MỘT chiến dịch trong lô.
        ///
        /// Thiếu điều kiện thì BỎ QUA chứ không coi là lỗi, kèm lý do; "thất bại"
        /// dành cho chỗ thật sự có gì đó hỏng.
        /// </summary>
        private async Task<AdsScheduleBulkItemResult> ApplyTemplateToOneAsync(
            Guid campaignId, AdsScheduleTemplate template, List<AdsScheduleSlot> slots,
            bool pushToPlatform, bool validateOnly, int userId, string userName,
            CancellationToken cancellationToken)
        {
            // Outcome rules: a missing campaign is Failed, an unmet precondition is Skipped, and
            // otherwise the result follows the local replace and the optional push.
            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            var item = new AdsScheduleBulkItemResult
            {
                CampaignId = campaignId,
                CampaignName = campaign?.Name ?? "(không tìm thấy)"
            };

            if (campaign is null)
            {
                item.Outcome = AdsScheduleBulkOutcome.Failed;
                item.Message = "Không tìm thấy chiến dịch (có thể đã bị xoá).";
                return item;
            }

            // Lọc trước khi ghi local để không để lại khung giờ nháp cho chiến dịch
            // không áp được.
            var skip = SkipReasonFor(campaign, "áp lịch", requireFetch: false);
            // SkipReasonFor runs with requireFetch false, so template application only needs a
            // usable non-manager account and a published campaign, not an active connection or
            // fetch support.
            if (skip is not null)
            {
                item.Outcome = AdsScheduleBulkOutcome.Skipped;
                item.Message = "Bỏ qua: " + skip;
                return item;
            }

            // The local replace happens before any push; if the push fails afterwards, the local
            // rows stay replaced and remain pending for a later push.
            var removedCount = await ReplaceLocalScheduleAsync(
                campaign, slots, userId, userName, cancellationToken);

            if (!pushToPlatform)
            {
                item.Outcome = AdsScheduleBulkOutcome.Success;
                item.Message = BuildTemplateMessage(template, removedCount, slots.Count);
                return item;
            }

            // ApplyCoreAsync reloads the campaign and repeats its own guards, so an adapter that
            // can't edit, or a preview without dry-run support, shows up here as Failed.
            var applied = await ApplyCoreAsync(campaignId, userId, userName, validateOnly, cancellationToken);
            // Operations holds the diff's descriptions, so this counts the operations in the
            // batch; it is 0 when the apply stopped before diffing.
            item.OperationCount = applied.Operations?.Count ?? 0;
            item.PlatformErrorCode = applied.PlatformErrorCode;
            item.BidModifierWarning = applied.BidModifierWarning;
            item.Outcome = applied.Result == Lada.Framework.DTO.Result.SUCCESS
                ? AdsScheduleBulkOutcome.Success
                : AdsScheduleBulkOutcome.Failed;
            // When the apply failed on local validation, the errors are appended to the message
            // because the bulk item row has no separate field for them.
            item.Message = applied.Result == Lada.Framework.DTO.Result.SUCCESS
                ? applied.Message
                : (applied.ValidationErrors?.Count > 0
                    ? applied.Message + " " + string.Join(" ", applied.ValidationErrors)
                    : applied.Message);
            return item;
        }

        /// <summary>
        /// Khung giờ của mẫu trải thành khung CHƯA LƯU (chưa có Id), để áp local và
        /// áp lên nền tảng dùng chung một nguồn và không sai lệch nhau.
        ///
        /// <paramref name="bidModifier"/> nếu có ghi đè điều chỉnh của mẫu, không
        /// cần tạo bản sao mẫu chỉ vì đổi %.
        /// </summary>
        private static List<AdsScheduleSlot> BuildTemplateSlots(AdsScheduleTemplate template, decimal? bidModifier)
        {
            // Bid precedence is explicit override, then the slot's own value, then the template
            // default. Example: override null, slot 1.2 → 1.2; override null, slot null, default
            // 0.8 → 0.8; override 1.5 → 1.5 on every slot.
            return template.Slots.Select(slot => new AdsScheduleSlot
            {
                DayOfWeek = slot.DayOfWeek,
                StartHour = slot.StartHour,
                StartMinute = slot.StartMinute,
                EndHour = slot.EndHour,
                EndMinute = slot.EndMinute,
                BidModifier = bidModifier ?? slot.BidModifier ?? template.DefaultBidModifier
            }).ToList();
        }

        /// <summary>
        /// Example: 3 successes, 1 failure and 1 skip out of 5 give "&lt;action&gt; theo mẫu "X": 3
        /// thành công, 1 thất bại, 1 bỏ qua / 5 chiến dịch." plus the see-the-table hint; the
        /// operation total is only added for a real push with operations.
        /// </summary>
        private static string BuildBulkMessage(
            AdsScheduleBulkResult result, AdsScheduleTemplate template, bool pushToPlatform, bool validateOnly)
        {
            var action = pushToPlatform
                ? (validateOnly ? "Kiểm tra trước (chưa ghi gì lên nền tảng)" : "Đẩy lên nền tảng")
                : "Lưu nháp trong LADA";

            var parts = new List<string> { $"{action} theo mẫu \"{template.Name}\": {result.SuccessCount} thành công" };
            if (result.FailedCount > 0) parts.Add($"{result.FailedCount} thất bại");
            if (result.SkippedCount > 0) parts.Add($"{result.SkippedCount} bỏ qua");

            var text = string.Join(", ", parts) + $" / {result.Items.Count} chiến dịch.";
            if (result.FailedCount > 0 || result.SkippedCount > 0)
            {
                text += " Xem bảng bên dưới để biết lý do từng chiến dịch.";
            }

            if (pushToPlatform && !validateOnly && result.TotalOperationCount > 0)
            {
                text += $" Tổng {result.TotalOperationCount} thao tác đã gửi lên nền tảng.";
            }

            return text;
        }

        #endregion

        #region Kéo lịch về cho nhiều chiến dịch

        /// <summary>
        /// Kéo lịch nền tảng → LADA cho một lô chiến dịch.
        ///
        /// Đây là bản bulk của <see cref="SyncFromPlatformAsync"/>: mỗi chiến dịch
        /// đi qua cùng một đường đồng bộ (thêm, cập nhật, xoá mềm khung không còn
        /// trên nền tảng, so lệch).
        /// </summary>
        public async Task<AdsScheduleBulkSyncResult> SyncFromPlatformManyAsync(
            List<Guid> campaignIds, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            var result = new AdsScheduleBulkSyncResult();

            // Empty Guids are dropped and duplicates merged before the checks, so the cap and the
            // missing-id check count distinct real ids.
            var ids = (campaignIds ?? [])
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                return BulkSyncFailed("Chưa chọn chiến dịch nào.");
            }

            // Refused with Rejected set and nothing synced; the limit is higher than the template
            // cap because each campaign costs one schedule read.
            if (ids.Count > MaxBulkSyncCampaigns)
            {
                return BulkSyncFailed(
                    $"Tối đa {MaxBulkSyncCampaigns} chiến dịch mỗi lần kéo lịch về; đang gửi {ids.Count}.");
            }

            // ID không có trong DB: từ chối cả lô thay vì âm thầm bỏ qua, để số
            // chiến dịch trong kết quả khớp với số đã chọn.
            var known = await _campaignRepository.Query()
                .Where(x => ids.Contains(x.Id) && !x.IsDeleted)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
            // Every id must be a live campaign, otherwise the whole batch is refused. The message
            // lists at most three ids: with 5 missing it shows the first three followed by "…".
            var missing = ids.Except(known).ToList();
            if (missing.Count > 0)
            {
                return BulkSyncFailed(
                    $"{missing.Count} chiến dịch không tồn tại hoặc đã bị xoá: " +
                    string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? "…" : string.Empty));
            }

            foreach (var campaignId in ids)
            {
                // Checked outside the try, so a cancellation between campaigns escapes the loop
                // instead of being recorded as one campaign's failure.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The second value reports whether the campaign had no drift left after the
                    // pull; only those campaigns add to InSyncCount.
                    var (item, synced) = await SyncOneForBulkAsync(campaignId, userId, userName, cancellationToken);
                    result.Items.Add(item);
                    if (synced)
                    {
                        result.InSyncCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Kéo lịch về thất bại cho chiến dịch {CampaignId} trong lô", campaignId);
                    result.Items.Add(new AdsScheduleBulkItemResult
                    {
                        CampaignId = campaignId,
                        CampaignName = await LoadCampaignNameAsync(campaignId, cancellationToken),
                        Outcome = AdsScheduleBulkOutcome.Failed,
                        Message = "Lỗi ngoài dự kiến: " + ex.Message
                    });
                }
            }

            // Skipped campaigns don't fail the batch; any Failed item does.
            result.Result = result.FailedCount == 0
                ? Lada.Framework.DTO.Result.SUCCESS
                : Lada.Framework.DTO.Result.FAIL;
            // Example: 10 ids with 7 synced, 2 skipped, 1 failed, 6 without drift give "Kéo lịch
            // về 7/10 chiến dịch, bỏ qua 2, thất bại 1; 6 chiến dịch đã khớp với nền tảng."
            result.Message =
                $"Kéo lịch về {result.SuccessCount}/{ids.Count} chiến dịch" +
                (result.SkippedCount > 0 ? $", bỏ qua {result.SkippedCount}" : string.Empty) +
                (result.FailedCount > 0 ? $", thất bại {result.FailedCount}" : string.Empty) +
                $"; {result.InSyncCount} chiến dịch đã khớp với nền tảng.";

            return result;
        }

        /// <summary>
        /// Kéo về đúng MỘT chiến dịch trong lô: lọc điều kiện trước rồi mới gọi
        /// đường đồng bộ chung. Bỏ qua thì báo rõ lý do; "thất bại" dành cho chỗ
        /// thật sự có gì đó hỏng. Giá trị thứ hai cho biết chiến dịch đã khớp với
        /// nền tảng sau khi kéo về.
        /// </summary>
        private async Task<(AdsScheduleBulkItemResult Item, bool Synced)> SyncOneForBulkAsync(
            Guid campaignId, int userId, string userName, CancellationToken cancellationToken)
        {
            // The campaign is loaded once here and passed straight to the sync core, which does
            // not load it again.
            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            var item = new AdsScheduleBulkItemResult
            {
                CampaignId = campaignId,
                CampaignName = campaign?.Name ?? string.Empty
            };

            if (campaign is null)
            {
                item.Outcome = AdsScheduleBulkOutcome.Failed;
                item.Message = "Không tìm thấy chiến dịch.";
                return (item, false);
            }

            // With ?? the pending-rows query only runs when the campaign passed the cheaper
            // checks. Only OutOfSync rows block the pull: PendingCreate drafts have no ExternalId,
            // so the sync neither overwrites nor removes them.
            var skip = SkipReasonFor(campaign, "kéo lịch về", requireFetch: true)
                       ?? await PendingLocalScheduleReasonAsync(campaignId, cancellationToken);
            if (skip is not null)
            {
                item.Outcome = AdsScheduleBulkOutcome.Skipped;
                item.Message = "Bỏ qua: " + skip;
                return (item, false);
            }

            // Uses the core directly; its own guards repeat some of SkipReasonFor's checks, and a
            // failed fetch comes back as a Failed item with the core's message.
            var synced = await SyncFromPlatformCoreAsync(campaign, userId, userName, cancellationToken);
            if (synced.Result != Lada.Framework.DTO.Result.SUCCESS)
            {
                item.Outcome = AdsScheduleBulkOutcome.Failed;
                item.Message = synced.Message;
                return (item, false);
            }

            item.Outcome = AdsScheduleBulkOutcome.Success;
            // Counts every row write of the pull. Example: 2 created, 3 updated and 1 removed give
            // 6.
            item.OperationCount = synced.CreatedCount + synced.UpdatedCount + synced.RemovedCount;
            item.Message = synced.Message;
            // A campaign whose pull succeeded can still have drift, for example local rows whose
            // window or bid differs from the platform; it counts as success but not as in sync.
            return (item, synced.RemainingDriftCount == 0);
        }

        #endregion

        #region Hỗ trợ chung

        /// <summary>
        /// Lý do một chiến dịch KHÔNG hợp lệ cho thao tác lô, hoặc null nếu đủ
        /// điều kiện. Kéo về cần gọi API nên cần thêm tài khoản đang bật, kết nối
        /// đang hoạt động và adapter đọc được lịch; áp lịch chỉ cần chiến dịch đã
        /// đẩy lên nền tảng dưới một tài khoản thường.
        /// </summary>
        private string? SkipReasonFor(AdsCampaign campaign, string nextAction, bool requireFetch)
        {
            // The apply checks (attached, not deleted, not a manager account, published) come
            // first; returning null at requireFetch false means template application stops there.
            // A pull also needs an active account, an Active connection and an adapter that can
            // fetch.
            var account = campaign.AdsAccount;
            var connection = account?.AdsConnection;
            // Unlike the core sync and apply guards, this also refuses soft-deleted accounts and
            // connections.
            if (account is null || account.IsDeleted || connection is null || connection.IsDeleted)
            {
                return "chiến dịch chưa gắn tài khoản quảng cáo hoặc kết nối đã bị xoá.";
            }

            if (account.IsManager)
            {
                return $"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa lịch quảng cáo. " +
                       "Hãy chọn chiến dịch của tài khoản con.";
            }

            if (string.IsNullOrWhiteSpace(campaign.ExternalId))
            {
                // nextAction is inserted into the sentence so the same reason tells the user which
                // operation to retry after publishing.
                return $"chiến dịch chưa được đẩy lên nền tảng. Hãy đẩy chiến dịch lên trước rồi {nextAction}.";
            }

            if (!requireFetch)
            {
                return null;
            }

            if (!account.IsActive)
            {
                return $"tài khoản \"{account.Name}\" đã tắt đồng bộ — bật lại ở trang Tài khoản trước.";
            }

            if (connection.Status != AdsConnectionStatus.Active)
            {
                return $"kết nối \"{connection.Name}\" đang ở trạng thái \"{EnumHelper.GetDescription(connection.Status)}\" — sửa kết nối trước.";
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter is null)
            {
                return $"nền tảng {EnumHelper.GetDescription(campaign.Platform)} chưa được hỗ trợ.";
            }

            if (!adapter.GetCapabilities().CanFetchSchedules)
            {
                return $"nền tảng {EnumHelper.GetDescription(campaign.Platform)} chưa hỗ trợ đọc lịch quảng cáo.";
            }

            return null;
        }

        /// <summary>
        /// Lý do bỏ qua khi chiến dịch còn khung giờ sửa trong LADA chưa đẩy lên:
        /// kéo về sẽ ghi đè những thay đổi đó. null nếu không có.
        /// </summary>
        private async Task<string?> PendingLocalScheduleReasonAsync(Guid campaignId, CancellationToken cancellationToken)
        {
            // Only ids are selected, because the reason only needs the number of unpushed edited
            // rows.
            var pending = await _scheduleRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId
                            && !x.IsDeleted
                            && x.SyncStatus == AdsSyncStatus.OutOfSync)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            return pending.Count == 0
                ? null
                : $"có {pending.Count} khung giờ sửa trong LADA chưa đẩy lên — đẩy lên, " +
                  "hoặc kéo về lẻ ở tab Lịch chạy để xem hai cột trước.";
        }
        /// <summary>
        /// Used only to label failure rows. It does not filter deleted campaigns, so a deleted
        /// campaign's name still shows; any exception is swallowed and becomes a placeholder text.
        /// </summary>
        private async Task<string> LoadCampaignNameAsync(Guid campaignId, CancellationToken cancellationToken)
        {
            try
            {
                var name = await _campaignRepository.Query()
                    .Where(x => x.Id == campaignId)
                    .Select(x => x.Name)
                    .FirstOrDefaultAsync(cancellationToken);

                return string.IsNullOrWhiteSpace(name) ? "(không tìm thấy)" : name;
            }
            catch
            {
                return "(không đọc được tên)";
            }
        }
        /// <summary>
        /// Eager-loads account and connection because every guard reads them; deleted campaigns are
        /// excluded, but the loaded account or connection can still be null or flagged deleted.
        /// </summary>
        private Task<AdsCampaign?> LoadCampaignAsync(Guid campaignId, CancellationToken cancellationToken)
        {
            return _campaignRepository.Query()
                .Include(x => x.AdsAccount)
                    .ThenInclude(a => a.AdsConnection)
                .FirstOrDefaultAsync(x => x.Id == campaignId && !x.IsDeleted, cancellationToken);
        }

        /// <summary>
        /// Same filter as GetByCampaignAsync but without sorting; used wherever rows are diffed,
        /// validated or updated.
        /// </summary>
        private Task<List<AdsSchedule>> LoadLocalAsync(Guid campaignId, CancellationToken cancellationToken)
        {
            return _scheduleRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Local slots carry LocalId so diff operations can be mapped back to their rows after an
        /// apply.
        /// </summary>
        private static AdsScheduleSlot ToSlot(AdsSchedule entity)
        {
            return new AdsScheduleSlot
            {
                LocalId = entity.Id,
                ExternalId = entity.ExternalId,
                DayOfWeek = entity.DayOfWeek,
                StartHour = entity.StartHour,
                StartMinute = entity.StartMinute,
                EndHour = entity.EndHour,
                EndMinute = entity.EndMinute,
                BidModifier = entity.BidModifier
            };
        }

        /// <summary>
        /// Platform slots have no LocalId; they are identified only by ExternalId and WindowKey.
        /// </summary>
        private static AdsScheduleSlot ToSlot(AdsScheduleDto dto)
        {
            return new AdsScheduleSlot
            {
                ExternalId = dto.ExternalId,
                DayOfWeek = dto.DayOfWeek,
                StartHour = dto.StartHour,
                StartMinute = dto.StartMinute,
                EndHour = dto.EndHour,
                EndMinute = dto.EndMinute,
                BidModifier = dto.BidModifier
            };
        }

        /// <summary>
        /// Copies every editable field from the request and then marks the row pending, so any
        /// saved edit needs a push to reach the platform.
        /// </summary>
        private static void ApplyModel(AdsSchedule entity, AdsScheduleModel model, DateTimeOffset now, int userId, string userName)
        {
            entity.DayOfWeek = model.DayOfWeek;
            entity.StartHour = model.StartHour;
            entity.StartMinute = model.StartMinute;
            entity.EndHour = model.EndHour;
            entity.EndMinute = model.EndMinute;
            entity.BidModifier = model.BidModifier;
            MarkOutOfSync(entity, now, userId, userName);
        }

        private static void MarkOutOfSync(AdsSchedule entity, DateTimeOffset now, int userId, string userName)
        {
            // Chưa có trên nền tảng thì là tạo mới, đã có thì là lệch chờ đẩy lên.
            entity.SyncStatus = string.IsNullOrWhiteSpace(entity.ExternalId)
                ? AdsSyncStatus.PendingCreate
                : AdsSyncStatus.OutOfSync;
            entity.LastErrorMessage = null;
            entity.UpdatedTime = now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
        }

        private static string DescribeSlot(AdsSchedule entity)
        {
            // Formatting is left to AdsMappingProfile so save, delete and bid messages describe a
            // slot in the same way as the mapped items.
            return AdsMappingProfile.FormatDayOfWeek(entity.DayOfWeek) + " " +
                   AdsMappingProfile.FormatTimeRange(entity.StartHour, entity.StartMinute, entity.EndHour, entity.EndMinute);
        }

        /// <summary>
        /// Lý do giá thầu theo khung giờ sẽ KHÔNG tính vào giá đặt, nếu có. Chuyển
        /// <see cref="AdsScheduleBidModifierSupport"/> thành câu chữ — tách riêng
        /// để các chỗ (xem trước, áp, màn hình) nói đúng một chuyện.
        /// null = không cần cảnh báo (đã được áp dụng).
        /// </summary>
        private static string? BuildBidModifierWarning(
            AdsScheduleBidModifierSupport support, string? biddingStrategy)
        {
            // Unknown and any other value fall through to default, so a new enum member gets the
            // cautious message rather than none; no branch blocks saving or pushing.
            switch (support)
            {
                case AdsScheduleBidModifierSupport.Applied:
                    return null;

                case AdsScheduleBidModifierSupport.Ignored:
                    return $"Chiến dịch đang dùng chiến lược đặt giá \"{biddingStrategy}\" — nền tảng BỎ QUA " +
                           "% điều chỉnh giá thầu theo khung giờ (nhưng vẫn tôn trọng khung giờ chạy/không chạy). " +
                           "Vẫn lưu và đẩy được, chỉ là % sẽ không có tác dụng.";

                default:
                    // Không cấm lưu/đẩy: chỉ cảnh báo để người dùng tự kiểm tra.
                    return $"Chưa xác định được chiến lược đặt giá \"{biddingStrategy}\" có áp dụng % điều " +
                           "chỉnh giá thầu theo khung giờ hay không. Hãy kiểm tra lại trong Google Ads sau khi đẩy lên.";
            }
        }

        /// <summary>
        /// Nội dung lô vừa gửi đi dưới dạng JSON để ghi log: tóm tắt, mô tả từng
        /// thao tác và chi tiết từng khung (field mask, hệ số cũ/mới).
        /// </summary>
        private static string? BuildRequestLog(AdsScheduleApplyRequest request, AdsScheduleDiffResult diff, bool validateOnly)
        {
            // Serialization errors are caught and replaced by a minimal JSON holding the flag and
            // operation count. Example: a 3-operation preview that fails to serialize logs
            // {"ValidateOnly":true,"OperationCount":3}; ToLowerInvariant turns "True" into JSON's
            // true.
            try
            {
                var payload = new
                {
                    ValidateOnly = validateOnly,
                    request.ExternalAccountId,
                    request.ExternalCampaignId,
                    diff.Summary,
                    Operations = diff.Descriptions,
                    Schedules = diff.AllOperations.Select(x => new
                    {
                        Kind = x.Kind.ToString(),
                        x.ExternalId,
                        x.Slot.DayOfWeek,
                        x.Slot.StartHour,
                        x.Slot.StartMinute,
                        x.Slot.EndHour,
                        x.Slot.EndMinute,
                        x.BidModifier,
                        x.PreviousBidModifier,
                        x.SetBidModifier,
                        x.FieldMaskPaths
                    })
                };

                return JsonConvert.SerializeObject(payload);
            }
            catch
            {
                return $"{{\"ValidateOnly\":{validateOnly.ToString().ToLowerInvariant()}," +
                       $"\"OperationCount\":{diff.OperationCount}}}";
            }
        }

        private static AdsSchedule BuildSchedule(AdsScheduleDto dto, AdsCampaign campaign, DateTimeOffset now, int userId, string userName)
        {
            // Only identity and creation fields are set here; ApplySchedule fills in the schedule
            // values and marks the new row Synced.
            var entity = new AdsSchedule
            {
                Id = Guid.NewGuid(),
                AdsCampaignId = campaign.Id,
                AdsAccountId = campaign.AdsAccountId,
                Platform = campaign.Platform,
                CreatedTime = now,
                CreatedBy = userId,
                CreatedByUserName = userName
            };
            ApplySchedule(entity, dto, now, userId, userName);
            return entity;
        }

        private static void ApplySchedule(AdsSchedule entity, AdsScheduleDto dto, DateTimeOffset now, int userId, string userName)
        {
            entity.ExternalId = dto.ExternalId;
            entity.DayOfWeek = dto.DayOfWeek;
            entity.StartHour = dto.StartHour;
            entity.StartMinute = dto.StartMinute;
            entity.EndHour = dto.EndHour;
            entity.EndMinute = dto.EndMinute;
            entity.BidModifier = dto.BidModifier;
            // Status comes from the platform, unlike local edits which keep Draft or Active;
            // SyncStatus Synced and LastSyncedAt record that the row now mirrors the platform.
            entity.Status = dto.Status;
            entity.SyncStatus = AdsSyncStatus.Synced;
            entity.RawResponseJson = dto.RawResponseJson;
            entity.LastSyncedAt = now;
            entity.LastErrorMessage = null;
            entity.UpdatedTime = now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
        }

        private async Task MarkErrorAsync(Guid campaignId, string error, int userId, string userName, CancellationToken cancellationToken)
        {
            // Every live row, drafts included, gets the same error text; each row takes its own
            // DateTimeOffset.Now, so timestamps can differ slightly within one call.
            var existing = await _scheduleRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            foreach (var entity in existing)
            {
                entity.LastErrorMessage = error;
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = userId;
                entity.UpdatedByUserName = userName;
                await _scheduleRepository.UpdateAsync(entity);
            }
        }

        private Task LogAsync(AdsCampaign campaign, AdsAccount account, bool success, string? error, string? platformErrorCode,
            long durationMs, int recordCount, int userId, string userName, string? responseJson,
            AdsSyncDirection direction = AdsSyncDirection.Pull,
            string? action = SyncAction, string? endpoint = ScheduleEndpoint, string? requestJson = null)
        {
            // ConnectionId and AccountId come from the account, Platform and EntityId from the
            // campaign; the direction defaults to Pull and only mutate calls pass Push.
            return _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = account.AdsConnectionId,
                AdsAccountId = account.Id,
                Platform = campaign.Platform,
                Direction = direction,
                EntityLevel = AdsEntityLevel.Campaign,
                EntityId = campaign.Id,
                Action = action,
                Endpoint = endpoint,
                IsSuccess = success,
                ErrorMessage = error,
                PlatformErrorCode = platformErrorCode,
                RequestJson = requestJson,
                ResponseJson = responseJson,
                DurationMs = durationMs,
                RecordCount = recordCount,
                CreatedBy = userId,
                CreatedByUserName = userName
            })!;
        }

        private static int SortableDayOfWeek(DayOfWeek dayOfWeek)
        {
            // DayOfWeek numbers Sunday 0 through Saturday 6; mapping Sunday to 7 gives a
            // Monday-first order: Monday 1 … Saturday 6, Sunday 7.
            return dayOfWeek == DayOfWeek.Sunday ? 7 : (int)dayOfWeek;
        }

        private static AdsScheduleSyncResult Failed(string message)
        {
            return new AdsScheduleSyncResult { Result = Lada.Framework.DTO.Result.FAIL, Message = message };
        }

        private static AdsScheduleBulkSyncResult BulkSyncFailed(string message)
        {
            // Rejected marks a refusal of the whole batch before any campaign was processed, so
            // callers can tell it apart from a batch whose items failed.
            return new AdsScheduleBulkSyncResult { Result = Lada.Framework.DTO.Result.FAIL, Rejected = true, Message = message };
        }

        private static BaseResult LocalFailed(string message)
        {
            return new BaseResult { Result = Lada.Framework.DTO.Result.FAIL, Message = message };
        }

        private static BaseResult LocalSuccess(string message)
        {
            return new BaseResult { Result = Lada.Framework.DTO.Result.SUCCESS, Message = message };
        }

        private static AdsScheduleApplyResult ApplyFailed(string message, bool isPreview)
        {
            // IsPreview is carried even on early failures so the caller can tell which action
            // failed.
            return new AdsScheduleApplyResult
            {
                Result = Lada.Framework.DTO.Result.FAIL,
                Message = message,
                IsPreview = isPreview
            };
        }

        #endregion

        #region Dò lệch theo chiến dịch (chỉ phát hiện, không tự sửa)

        /// <summary>
        /// Detect-only: reads the platform schedule and updates only the campaign's drift fields,
        /// never schedule rows. Precondition failures return Checked false with SkipReason, fetch
        /// errors return Checked false with Error, and ReconcileAllAsync counts them differently.
        /// </summary>
        public async Task<AdsScheduleDriftResult> ReconcileCampaignAsync(
            Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default)
        {
            var campaign = await LoadCampaignAsync(campaignId, cancellationToken);
            if (campaign is null)
            {
                return Skipped(campaignId, string.Empty, "Không tìm thấy chiến dịch.");
            }

            var account = campaign.AdsAccount;
            if (account?.AdsConnection is null)
            {
                return Skipped(campaignId, campaign.Name, "Chiến dịch chưa gắn tài khoản quảng cáo hoặc kết nối đã bị xoá.");
            }

            // Chưa đẩy lên thì không có gì để so — đây là trạng thái bình thường của
            // chiến dịch nháp, không phải lỗi đồng bộ.
            if (string.IsNullOrWhiteSpace(campaign.ExternalId))
            {
                return Skipped(campaignId, campaign.Name, "Chiến dịch chưa được đẩy lên nền tảng nên không có gì để so.");
            }

            // MCC không chứa lịch quảng cáo, đọc lịch qua tài khoản này chỉ ra
            // "0 khung" rồi tưởng chiến dịch chạy 24/7.
            if (account.IsManager)
            {
                return Skipped(campaignId, campaign.Name, $"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa lịch quảng cáo.");
            }

            var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);
            if (adapter is null)
            {
                return Skipped(campaignId, campaign.Name, $"Nền tảng quảng cáo {campaign.Platform} chưa được hỗ trợ.");
            }

            if (!adapter.GetCapabilities().CanFetchSchedules)
            {
                return Skipped(campaignId, campaign.Name, $"Nền tảng {campaign.Platform} chưa hỗ trợ đọc lịch quảng cáo.");
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            List<AdsScheduleDto> remote;
            try
            {
                remote = await adapter.FetchSchedulesAsync(
                    account.AdsConnection, account.ExternalId, campaign.ExternalId, cancellationToken);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                var errorCode = ex.Data["PlatformErrorCode"] as string;
                await LogAsync(campaign, account, success: false, error: ex.Message,
                    platformErrorCode: string.IsNullOrWhiteSpace(errorCode) ? null : errorCode,
                    durationMs: stopwatch.ElapsedMilliseconds, recordCount: 0, userId, userName, ex.ToString(),
                    action: ReconcileAction, endpoint: ScheduleEndpoint);

                _logger.LogError(ex, "Dò lệch lịch thất bại cho chiến dịch {CampaignId}", campaignId);

                // Error without SkipReason is what ReconcileAllAsync counts as a failure and lists
                // in its items.
                return new AdsScheduleDriftResult
                {
                    CampaignId = campaignId,
                    CampaignName = campaign.Name,
                    Checked = false,
                    Error = ex.Message
                };
            }

            stopwatch.Stop();

            var local = await LoadLocalAsync(campaignId, cancellationToken);
            var drift = CompareForDrift(local.Select(ToSlot), remote.Select(ToSlot));
            // The success entry is logged before SaveDriftAsync, so a failure while saving drift
            // still leaves the fetch in the log.
            await LogAsync(campaign, account, success: true, error: null, platformErrorCode: null,
                durationMs: stopwatch.ElapsedMilliseconds, recordCount: remote.Count, userId, userName, null,
                action: ReconcileAction, endpoint: ScheduleEndpoint);

            // True only when this call moved the campaign from OutOfSync to Synced.
            var clearedDrift = await SaveDriftAsync(campaign, drift);

            return new AdsScheduleDriftResult
            {
                CampaignId = campaignId,
                CampaignName = campaign.Name,
                Checked = true,
                HasDrift = drift.Count > 0,
                ClearedDrift = clearedDrift,
                Items = drift
            };
        }

        public async Task<AdsScheduleReconcileResult> ReconcileAllAsync(
            int userId, string userName, CancellationToken cancellationToken = default)
        {
            var result = new AdsScheduleReconcileResult();

            // Candidates are filtered in the query to published campaigns under active,
            // non-manager, non-deleted accounts with an active connection whose Status is Active;
            // ordering by account id keeps one account's campaigns together.
            var campaignIds = await _campaignRepository.Query()
                .Where(x => !x.IsDeleted
                            && x.ExternalId != null && x.ExternalId != string.Empty
                            && x.AdsAccount.IsActive
                            && !x.AdsAccount.IsManager
                            && !x.AdsAccount.IsDeleted
                            && x.AdsAccount.AdsConnection.IsActive
                            && x.AdsAccount.AdsConnection.Status == AdsConnectionStatus.Active)
                .OrderBy(x => x.AdsAccountId)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            foreach (var campaignId in campaignIds)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var outcome = await ReconcileCampaignAsync(campaignId, userId, userName, cancellationToken);
                    // Checked false with no Error is a skip, counted but not listed; with an Error
                    // it is a failure, counted and listed.
                    if (!outcome.Checked)
                    {
                        if (outcome.Error is null)
                        {
                            result.SkippedCount++;
                        }
                        else
                        {
                            result.FailedCount++;
                            result.Items.Add(outcome);
                        }
                        continue;
                    }

                    result.CheckedCount++;
                    // Only drifted and failed campaigns are listed in Items; campaigns whose drift
                    // just cleared are only counted.
                    if (outcome.HasDrift)
                    {
                        result.DriftCount++;
                        result.Items.Add(outcome);
                    }
                    else if (outcome.ClearedDrift)
                    {
                        result.ClearedCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancelling stops the whole run instead of being counted as a
                    // failed campaign by the general catch below.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Dò lệch lịch lỗi ngoài dự kiến ở chiến dịch {CampaignId}", campaignId);
                    result.FailedCount++;
                    result.Items.Add(new AdsScheduleDriftResult
                    {
                        CampaignId = campaignId,
                        Checked = false,
                        Error = ex.Message
                    });
                }
            }

            // The candidate count, not the number checked, is passed so the summary shows how many
            // campaigns were eligible.
            result.Summary = BuildReconcileSummary(result, campaignIds.Count);
            return result;
        }

        /// <summary>
        /// So khung giờ local với khung giờ trên nền tảng, trả ra danh sách lệch.
        ///
        /// So theo vị trí khung (ngày + giờ bắt đầu/kết thúc); khung trùng vị trí
        /// thì so tiếp hệ số giá thầu. Khung local chưa đẩy lên (chưa có
        /// ExternalId) không được tính.
        /// </summary>
        public static List<AdsScheduleDriftItem> CompareForDrift(
            IEnumerable<AdsScheduleSlot> local, IEnumerable<AdsScheduleSlot> remote)
        {
            // Produces three kinds of items: MissingOnPlatform for a pushed local slot whose
            // window has no remote slot, BidModifierDiffers for a shared window with different
            // bids, and MissingInLada for a remote window no local slot matched. Null inputs are
            // treated as empty.
            var items = new List<AdsScheduleDriftItem>();

            // Drafts without ExternalId are left out, so a slot created locally but not pushed is
            // not reported as missing on the platform.
            var localByWindow = (local ?? Enumerable.Empty<AdsScheduleSlot>())
                .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId))
                .ToList();
            var remoteByWindow = (remote ?? Enumerable.Empty<AdsScheduleSlot>()).ToList();

            var remoteIndex = new Dictionary<string, AdsScheduleSlot>(StringComparer.Ordinal);
            foreach (var r in remoteByWindow)
            {
                // TryAdd keeps the first remote slot of each window; a later duplicate is only
                // seen by the MissingInLada loop below.
                remoteIndex.TryAdd(r.WindowKey, r);
            }

            var matchedWindows = new HashSet<string>(StringComparer.Ordinal);
            // Each local slot is looked up on its own, so two local slots with the same window
            // both compare against the same remote slot.
            foreach (var l in localByWindow)
            {
                if (!remoteIndex.TryGetValue(l.WindowKey, out var r))
                {
                    items.Add(new AdsScheduleDriftItem
                    {
                        Kind = "MissingOnPlatform",
                        KindStr = "Nền tảng không còn khung này",
                        Window = l.Label,
                        LocalBid = AdsMappingProfile.FormatBidModifierPercent(l.BidModifier),
                        RemoteBid = null,
                        ExternalId = l.ExternalId
                    });
                    continue;
                }

                matchedWindows.Add(l.WindowKey);

                // Nullable decimals compare by value, and null differs from any number. Example:
                // local 1.2 against remote 1.5, or local null against remote 1.0, both give a
                // BidModifierDiffers item.
                if (l.BidModifier != r.BidModifier)
                    items.Add(new AdsScheduleDriftItem
                    {
                        Kind = "BidModifierDiffers",
                        KindStr = "Giá thầu khác nhau",
                        Window = l.Label,
                        LocalBid = AdsMappingProfile.FormatBidModifierPercent(l.BidModifier),
                        RemoteBid = AdsMappingProfile.FormatBidModifierPercent(r.BidModifier),
                        ExternalId = r.ExternalId
                    });
            }

            // Walks the full remote list rather than the index: when a window is unmatched, every
            // remote slot with that window is reported; when it is matched, all of them are
            // skipped.
            foreach (var r in remoteByWindow)
            {
                if (matchedWindows.Contains(r.WindowKey)) continue;
                items.Add(new AdsScheduleDriftItem
                {
                    Kind = "MissingInLada",
                    KindStr = "LADA chưa có khung này",
                    Window = r.Label,
                    LocalBid = null,
                    RemoteBid = AdsMappingProfile.FormatBidModifierPercent(r.BidModifier),
                    ExternalId = r.ExternalId
                });
            }

            return items;
        }

        /// <summary>
        /// Ghi danh sách lệch vào chiến dịch, giữ nguyên các mục lệch theo trường
        /// (có "Field") đã có trong chi tiết. Trả true nếu chiến dịch vừa hết lệch
        /// và được đưa về trạng thái đã đồng bộ.
        /// </summary>
        private async Task<bool> SaveDriftAsync(AdsCampaign campaign, List<AdsScheduleDriftItem> drift)
        {
            var now = DateTimeOffset.Now;
            // Entries with a non-empty "Field" value are kept across calls; the rest of the stored
            // detail is rebuilt from the current drift list each time.
            var bridges = ExtractFieldEntries(campaign.OutOfSyncDetailJson);

            if (drift.Count > 0)
            {
                campaign.SyncStatus = AdsSyncStatus.OutOfSync;
                // Concat<object> lets the kept JObject entries and the drift items go into one
                // JSON array, with the kept entries first.
                campaign.OutOfSyncDetailJson = JsonConvert.SerializeObject(bridges.Concat<object>(drift).ToList());
                campaign.UpdatedTime = now;
                await _campaignRepository.UpdateAsync(campaign);
                return false;
            }

            // No drift and not already OutOfSync: nothing is written and false is returned, so a
            // campaign that was already in sync isn't updated again.
            if (campaign.SyncStatus != AdsSyncStatus.OutOfSync)
            {
                return false;
            }

            // Hết lệch lịch nhưng vẫn còn mục lệch theo trường: giữ trạng thái lệch.
            if (bridges.Count > 0)
            {
                campaign.OutOfSyncDetailJson = JsonConvert.SerializeObject(bridges);
                campaign.UpdatedTime = now;
                await _campaignRepository.UpdateAsync(campaign);
                return false;
            }

            // Reached only when the campaign was OutOfSync and nothing remains, schedule or field;
            // this is the only case that returns true.
            campaign.SyncStatus = AdsSyncStatus.Synced;
            campaign.OutOfSyncDetailJson = null;
            campaign.UpdatedTime = now;
            await _campaignRepository.UpdateAsync(campaign);

            return true;
        }

        /// <summary>
        /// Các mục có trường "Field" khác rỗng trong chi tiết lệch, giữ thứ tự gốc.
        /// JSON rỗng, không phải mảng hoặc không đọc được thì trả danh sách rỗng.
        /// </summary>
        private static List<JObject> ExtractFieldEntries(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return [];
            try
            {
                // A top-level value that isn't an array gives an empty list, and array elements
                // that aren't objects are dropped; parse errors from JToken.Parse are
                // JsonException subclasses and are caught below.
                return JToken.Parse(json) is JArray array
                    ? array.OfType<JObject>()
                        .Where(o => !string.IsNullOrWhiteSpace(o.Value<string>("Field")))
                        .ToList()
                    : [];
            }
            catch (JsonException)
            {
                return [];
            }
        }

        private static string BuildReconcileSummary(AdsScheduleReconcileResult result, int totalCandidates)
        {
            // Zero candidates gets its own message explaining eligibility instead of a line of
            // zero counts.
            if (totalCandidates == 0)
            {
                return "Không có chiến dịch nào đủ điều kiện dò lệch lịch (cần đã đẩy lên nền tảng, tài khoản đang bật và kết nối còn sống).";
            }

            // The checked count always appears and the others only when non-zero. Example: 12
            // candidates, 10 checked, 2 drifted, 1 failed give "Dò lệch lịch quảng cáo trên 12
            // chiến dịch: đã kiểm tra 10, lệch 2, lỗi 1." plus the detect-only note.
            var parts = new List<string> { $"đã kiểm tra {result.CheckedCount}" };
            if (result.DriftCount > 0) parts.Add($"lệch {result.DriftCount}");
            if (result.ClearedCount > 0) parts.Add($"hết lệch {result.ClearedCount}");
            if (result.SkippedCount > 0) parts.Add($"bỏ qua {result.SkippedCount}");
            if (result.FailedCount > 0) parts.Add($"lỗi {result.FailedCount}");

            var text = $"Dò lệch lịch quảng cáo trên {totalCandidates} chiến dịch: {string.Join(", ", parts)}.";
            if (result.DriftCount > 0)
            {
                text += " Job chỉ đánh dấu, không tự sửa lịch — mở từng chiến dịch để chọn đẩy lịch LADA lên hay kéo lịch nền tảng về.";
            }

            return text;
        }

        private static AdsScheduleDriftResult Skipped(Guid campaignId, string campaignName, string reason)
        {
            // Skips leave Error null, which is what ReconcileAllAsync uses to count them as
            // skipped rather than failed.
            return new AdsScheduleDriftResult
            {
                CampaignId = campaignId,
                CampaignName = campaignName,
                Checked = false,
                SkipReason = reason
            };
        }

        #endregion
    }
}
