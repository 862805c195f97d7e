/*
 * Changes CPC bids in bulk for ad groups or keywords that the user picked, either as a platform
 * dry-run preview or as a real apply. Both entry points share RunAsync, which validates the
 * request and loads each entity with its campaign, account and connection. It rejects the whole
 * request on missing ids or mixed platforms, then decides per row whether to skip it or queue it
 * with a computed bid. Queued rows are grouped by where the platform writes them, and each batch
 * goes through SendBatchAsync, which calls the platform adapter and writes one sync log entry. On
 * a real apply, every accepted row is then saved locally.
 */
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Đổi giá thầu (CPC) hàng loạt cho nhóm quảng cáo hoặc từ khoá.
    /// </summary>
    /// <remarks>
    /// Người dùng chọn thẳng nhóm/từ khoá và nhập công thức đổi giá.
    ///
    /// Giá thầu TỪ KHOÁ là giá thầu hiệu lực của chính từ khoá đó (trên Google nó nằm ở
    /// ad_group_criterion.cpc_bid_micros); LADA không cộng thêm nhóm lên trên nên ghi thẳng
    /// vào cột của từ khoá là đúng giá nền tảng sẽ tính.
    ///
    /// Thực thể do người dùng chọn được nạp kèm chiến dịch → tài khoản → kết nối. Bộ lọc
    /// truy vấn chỉ là soft-delete, nên bắt buộc kiểm cờ <c>IsDeleted</c> của cả tài khoản
    /// lẫn kết nối.
    /// </remarks>
    public class AdsBulkBidService : IAdsBulkBidService
    {
        /// <summary>
        /// The two repositories serve twice: first to load targets with the campaign → account →
        /// connection chain, then to save the new bid on those same loaded entities.
        /// </summary>
        private readonly IRepository<AdsGroup> _groupRepository;
        private readonly IRepository<AdsKeyword> _keywordRepository;
        /// <summary>
        /// Consulted both per row (structural checks, strategy warning) and per batch (sending);
        /// TryGetAdapter can return null, and StructuralSkipReason turns that into a skip.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        private readonly IAdsSyncLogService _syncLogService;
        private readonly ILogger<AdsBulkBidService> _logger;

        /// <summary>
        /// Counted after blank and duplicate ids are removed; 501 distinct ids are rejected as a
        /// whole rather than trimmed to 500.
        /// </summary>
        public const int MaxEntitiesPerRequest = 500;
        /// <summary>
        /// Sent as the only field-mask path on every keyword update operation built in
        /// SendBatchAsync.
        /// </summary>
        private const string CpcBidFieldMask = "cpc_bid_micros";
        /// <summary>
        /// The four action names are written to the sync log, chosen by level (group or keyword)
        /// and mode (preview or apply).
        /// </summary>
        private const string PreviewGroupAction = "PreviewGroupBids";
        private const string ApplyGroupAction = "ApplyGroupBids";
        private const string PreviewKeywordAction = "PreviewKeywordBids";
        private const string ApplyKeywordAction = "ApplyKeywordBids";
        /// <summary>
        /// Endpoint labels are used only as text in the sync log entry; they are never used to
        /// route a call here.
        /// </summary>
        private const string GroupBidEndpoint = "GoogleAdsService.Mutate/ad_group";
        private const string KeywordBidEndpoint = "GoogleAdsService.Mutate/ad_group_criterion";

        public AdsBulkBidService(IRepository<AdsGroup> groupRepository,
            IRepository<AdsKeyword> keywordRepository,
            IAdsPlatformAdapterFactory adapterFactory,
            IAdsSyncLogService syncLogService,
            ILogger<AdsBulkBidService> logger)
        {
            _groupRepository = groupRepository;
            _keywordRepository = keywordRepository;
            _adapterFactory = adapterFactory;
            _syncLogService = syncLogService;
            _logger = logger;
        }

        /// <summary>
        /// Runs the platform in dry-run mode: no local save happens, and ExpectedOldBids are
        /// ignored because BuildExpectationMap returns null for previews.
        /// </summary>
        public Task<AdsBulkBidResult> PreviewAsync(AdsBulkBidModel model, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            return RunAsync(model, userId, userName, validateOnly: true, cancellationToken);
        }

        /// <summary>
        /// Real apply: rows the platform accepts are saved locally, and rows whose bid changed
        /// since preview are skipped through the expectation map.
        /// </summary>
        public Task<AdsBulkBidResult> ApplyAsync(AdsBulkBidModel model, int userId, string userName,
            CancellationToken cancellationToken = default)
        {
            return RunAsync(model, userId, userName, validateOnly: false, cancellationToken);
        }

        /// <summary>
        /// Never throws for bad input; every early exit goes through Reject and returns the
        /// partially filled result. Exceptions from loading or from cancellation between batches
        /// still propagate to the caller.
        /// </summary>
        private async Task<AdsBulkBidResult> RunAsync(AdsBulkBidModel model, int userId, string userName, bool validateOnly,
            CancellationToken cancellationToken)
        {
            // IsPreview is set before any check so that even a rejected result reports which mode
            // was requested.
            AdsBulkBidResult result = new AdsBulkBidResult
            {
                IsPreview = validateOnly
            };

            if (model == null)
            {
                return Reject(result, "Thiếu dữ liệu.");
            }

            // A null list counts as empty, Guid.Empty is dropped, and duplicates are removed while
            // keeping first-seen order, e.g. [A, Empty, B, A] becomes [A, B].
            List<Guid> ids = (model.EntityIds ?? new List<Guid>())
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                // Any level other than Group gets the keyword wording, matching the else branch
                // that loads keywords.
                return Reject(result, model.Level == AdsBulkBidLevel.Group ? "Chưa chọn nhóm quảng cáo nào." : "Chưa chọn từ khoá nào.");
            }

            // Trần kích thước lô: từ chối chứ không cắt, vì cắt lặng lẽ sẽ bỏ sót những dòng
            // người dùng đã chủ ý chọn.
            if (ids.Count > MaxEntitiesPerRequest)
            {
                return Reject(result, $"Tối đa {MaxEntitiesPerRequest} dòng mỗi lần đổi giá thầu; đang gửi {ids.Count}.");
            }

            // Validate returns null when the operation, value and min/max bounds are acceptable,
            // and an error message otherwise; nothing has been loaded yet at this point.
            string operationError = AdsBulkBidCalculator.Validate(model.Operation, model.Value, model.MinBid, model.MaxBid);
            if (operationError != null)
            {
                return Reject(result, operationError);
            }

            // Nạp đủ campaign → account → connection.
            List<BidTarget> targets;
            // isKeyword drives the wording, the structural checks, the batching key and the
            // request shape below.
            bool isKeyword = model.Level == AdsBulkBidLevel.Keyword;
            if (model.Level == AdsBulkBidLevel.Group)
            {
                targets = await LoadGroupTargetsAsync(ids, cancellationToken);
            }
            else
            {
                targets = await LoadKeywordTargetsAsync(ids, cancellationToken);
            }

            // Không được bỏ qua IM LẶNG những ID không tồn tại: người dùng đã CHỦ Ý chọn các
            // dòng này. Chặn toàn bộ cho đến khi họ tải lại bảng.
            List<Guid> missing = ids.Except(targets.Select(x => x.EntityId)).ToList();
            // Missing covers ids that were not found and entities whose campaign is null, because
            // the loaders drop those. The message shows at most three ids, e.g. five missing
            // produce "5 … : a, b, c…".
            if (missing.Count > 0)
            {
                string entity = model.Level == AdsBulkBidLevel.Group ? "nhóm quảng cáo" : "từ khoá";
                return Reject(result, $"{missing.Count} {entity} không tồn tại hoặc đã bị xoá: "
                    + string.Join(", ", missing.Take(3))
                    + (missing.Count > 3 ? "…" : string.Empty));
            }

            // Một lần chỉ đổi giá thầu trong cùng một nền tảng.
            List<AdsPlatform> platforms = targets.Select(x => x.Campaign.Platform).Distinct().ToList();
            // The platform comes from each target's campaign; since only one can remain past this
            // point, every batch below resolves the same adapter.
            if (platforms.Count > 1)
            {
                return Reject(result, "Một lần chỉ đổi giá thầu trong cùng một nền tảng; "
                    + $"đang chọn {platforms.Count} nền tảng ({string.Join(", ", platforms.Select(p => EnumHelper.GetDescription(p)))}).");
            }

            // Giữ đúng thứ tự người dùng đã chọn để bảng kết quả khớp với thao tác của họ.
            List<BidTarget> ordered = ids.Select(id => targets.First(t => t.EntityId == id)).ToList();
            // The ordered list relies on the missing-id check above: every id now has a target, so
            // First cannot throw. Pending rows share their AdsBulkBidRow object with result.Rows,
            // so later outcome changes show up in the result.
            List<(BidTarget Target, AdsBulkBidRow Row, decimal NewBid)> pending = new List<(BidTarget, AdsBulkBidRow, decimal)>();

            // Giá thầu người dùng đã thấy lúc xem trước. Chỉ dùng ở chế độ áp dụng.
            Dictionary<Guid, AdsBulkBidExpectation> expectationMap = BuildExpectationMap(model, validateOnly);

            // Checks run in a fixed order: structural skip, then staleness against the preview,
            // then the calculator. Each row is added to the result before any check, so skipped
            // rows are still reported.
            foreach (BidTarget target in ordered)
            {
                AdsBulkBidRow row = NewRow(target);
                result.Rows.Add(row);

                // Null means the row may proceed; any text becomes the skip reason shown to the
                // user.
                string structuralSkip = StructuralSkipReason(target, isKeyword);
                if (structuralSkip != null)
                {
                    row.Outcome = AdsBulkBidOutcome.Skipped;
                    row.Reason = structuralSkip;
                    continue;
                }

                // Dòng đã đổi từ lúc xem trước thì bỏ qua, không ghi đè lên dữ liệu mới.
                if (expectationMap != null && expectationMap.TryGetValue(target.EntityId, out AdsBulkBidExpectation expected))
                {
                    // Catches a row that preview marked as not changing but that now computes a
                    // bid, e.g. one the calculator skipped at preview time and that now yields a
                    // value. Applying it would change something the user never confirmed.
                    if (expected.ExpectedToChange == false
                        && AdsBulkBidCalculator.Compute(target.OldBid, model.Operation, model.Value,
                            model.MinBid, model.MaxBid, target.CurrencyCode).SkipReason == AdsBulkBidSkipReason.None)
                    {
                        row.Outcome = AdsBulkBidOutcome.Skipped;
                        row.StaleBid = true;
                        row.Reason = "lúc xem trước dòng này bị bỏ qua nên không nằm trong số dòng bạn "
                            + "đã xác nhận, nhưng dữ liệu của nó vừa đổi. Hãy kiểm tra trước lại rồi "
                            + "xác nhận trên bảng mới.";
                        continue;
                    }
                    // Compares nullable decimals, so null against null passes, while null against
                    // a value counts as changed. Ids that are absent from the map get no staleness
                    // check at all.
                    if (expected.OldBid != target.OldBid)
                    {
                        row.Outcome = AdsBulkBidOutcome.Skipped;
                        row.StaleBid = true;
                        row.Reason = "giá thầu đã đổi từ lúc xem trước ("
                            + FormatBid(expected.OldBid, target.CurrencyCode)
                            + " → " + FormatBid(target.OldBid, target.CurrencyCode)
                            + ") — hãy kiểm tra trước lại rồi xác nhận trên bảng mới.";
                        continue;
                    }
                }

                // Uses the same inputs that preview used. When SkipReason is None, the code below
                // reads NewBid.Value, so the calculator must supply a bid in that case.
                AdsBulkBidComputeResult compute = AdsBulkBidCalculator.Compute(target.OldBid, model.Operation, model.Value,
                    model.MinBid, model.MaxBid, target.CurrencyCode);
                if (compute.SkipReason != AdsBulkBidSkipReason.None)
                {
                    row.Outcome = AdsBulkBidOutcome.Skipped;
                    row.Reason = AdsBulkBidCalculator.DescribeSkip(compute.SkipReason, isKeyword);
                    continue;
                }

                // Clamped comes from the calculator and is only copied onto the row for display.
                row.NewBid = compute.NewBid;
                row.Clamped = compute.Clamped;
                // Both warnings are informational; the row stays pending whatever they say.
                row.StrategyWarning = StrategyWarningFor(target);
                row.SpikeWarning = SpikeWarningFor(target, compute.NewBid.Value);
                // The new bid is kept next to the row so the request builders and
                // SaveLocalBidAsync don't have to read it back from the row.
                pending.Add((target, row, compute.NewBid.Value));
            }

            // Gắn lên kết quả ngay cả ở nhánh "không có dòng nào gửi được lên nền tảng".
            result.StrategyWarning = BuildBatchStrategyWarning(result.Rows);

            // With nothing to send, no platform call or sync log happens. PlatformAccepted is true
            // because nothing was refused.
            if (pending.Count == 0)
            {
                // Vẫn phải chốt mã kết quả rõ ràng.
                result.Result = result.FailedCount == 0 ? Result.Success : Result.Fail;
                result.PlatformAccepted = true;
                result.Message = BuildMessage(result, validateOnly, isKeyword);
                return result;
            }

            // Gom theo nơi ghi: nhóm → chiến dịch; từ khoá → nhóm (một nhóm thuộc một chiến
            // dịch nên nhóm là khoá đủ riêng).
            List<IGrouping<string, (BidTarget Target, AdsBulkBidRow Row, decimal NewBid)>> batches = pending
                .GroupBy(x => isKeyword
                    ? $"{x.Target.Campaign.Id}|{x.Target.ExternalGroupId}"
                    : x.Target.Campaign.Id.ToString())
                .ToList();

            // GroupBy keeps first-seen order. A keyword key looks like
            // "campaignGuid|externalGroupId", while a group key is just the campaign Guid.
            // PlatformAccepted starts true and any failing batch clears it, but later batches are
            // still sent.
            result.PlatformAccepted = true;
            foreach (IGrouping<string, (BidTarget Target, AdsBulkBidRow Row, decimal NewBid)> batch in batches)
            {
                // Checked only between batches; batches already sent stay applied on the platform,
                // and a throw here returns no result to the caller.
                cancellationToken.ThrowIfCancellationRequested();
                List<(BidTarget Target, AdsBulkBidRow Row, decimal NewBid)> rows = batch.ToList();

                AdsMutateResult platformResult;
                try
                {
                    // Counted only when SendBatchAsync returns without throwing, whether its
                    // result reports success or failure.
                    platformResult = await SendBatchAsync(rows, isKeyword, validateOnly, userId, userName, cancellationToken);
                    result.PlatformCallCount++;
                }
                catch (Exception ex)
                {
                    // Details of an unexpected exception go only to the log. Every row in the
                    // batch becomes Failed with its bid cleared, and the user sees a generic
                    // reason.
                    _logger.LogError(ex, "Gọi nền tảng đổi giá thầu thất bại cho cụm {Key} ({Count} dòng)", batch.Key, rows.Count);
                    result.PlatformAccepted = false;
                    foreach ((BidTarget Target, AdsBulkBidRow Row, decimal NewBid) failed in rows)
                    {
                        failed.Row.Outcome = AdsBulkBidOutcome.Failed;
                        failed.Row.NewBid = null;
                        failed.Row.Reason = "Lỗi ngoài dự kiến khi gọi nền tảng — xem nhật ký hệ thống.";
                    }
                    continue;
                }

                // A refusal is applied to the whole batch: every row gets Failed and the same
                // platform message, with no per-row partial success.
                if (!platformResult.Success)
                {
                    result.PlatformAccepted = false;
                    foreach ((BidTarget Target, AdsBulkBidRow Row, decimal NewBid) in rows)
                    {
                        Row.Outcome = AdsBulkBidOutcome.Failed;
                        Row.NewBid = null;
                        Row.Reason = platformResult.Message;
                    }
                    continue;
                }

                foreach ((BidTarget target, AdsBulkBidRow row, decimal newBid) in rows)
                {
                    // In preview, Changed means "would change"; nothing is written locally.
                    if (validateOnly)
                    {
                        row.Outcome = AdsBulkBidOutcome.Changed;
                        continue;
                    }

                    try
                    {
                        // Runs only after the platform accepted the batch, so a local failure
                        // cannot be rolled back here. It becomes PlatformOnly, which tells the
                        // user to resync rather than rerun.
                        await SaveLocalBidAsync(target, newBid, userId, userName);
                        row.Outcome = AdsBulkBidOutcome.Changed;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Nền tảng đã đổi giá thầu {EntityId} sang {NewBid} nhưng ghi vào LADA thất bại", target.EntityId, newBid);
                        row.Outcome = AdsBulkBidOutcome.PlatformOnly;
                        row.Reason = "Nền tảng ĐÃ đổi sang giá này nhưng LADA chưa ghi lại được. Đừng chạy lại lô — hãy đồng bộ lại từ nền tảng để LADA khớp.";
                    }
                }
            }

            // Skipped rows alone never make the result fail; only Failed or PlatformOnly rows do.
            result.Result = result.FailedCount == 0 && result.PlatformOnlyCount == 0 ? Result.Success : Result.Fail;
            result.Message = BuildMessage(result, validateOnly, isKeyword);
            return result;
        }

        /// <summary>
        /// Every row in a batch shares the same campaign (and, for keywords, the same external
        /// group), so the first row supplies account, connection, platform and external ids. The
        /// adapter is not null-checked because StructuralSkipReason already skipped rows whose
        /// platform has no adapter.
        /// </summary>
        private async Task<AdsMutateResult> SendBatchAsync(List<(BidTarget Target, AdsBulkBidRow Row, decimal NewBid)> rows, bool isKeyword,
            bool validateOnly, int userId, string userName, CancellationToken cancellationToken)
        {
            BidTarget first = rows[0].Target;
            AdsAccount account = first.Account;
            AdsConnection connection = account.AdsConnection;
            IAdsPlatformAdapter adapter = _adapterFactory.TryGetAdapter(first.Campaign.Platform);
            AdsPlatformCapabilities capabilities = adapter.GetCapabilities();

            // Không có dry-run thì KHÔNG ĐƯỢC gửi thay bản xem trước — giữ lỗi cụ thể thay
            // vì để người dùng bấm "đẩy thật khi chưa xem trước được".
            if (validateOnly && !capabilities.SupportsValidateOnly)
            {
                // Returned without calling the platform and without writing a sync log, so
                // RunAsync marks the whole batch Failed with this message.
                return new AdsMutateResult
                {
                    Success = false,
                    Message = $"{capabilities.DisplayName} không hỗ trợ kiểm tra trước khi ghi (dry-run) nên không xem trước được. Đừng đẩy thật khi chưa xem trước được."
                };
            }

            // Times only the adapter call; the sync log write below is outside the measured span.
            Stopwatch stopwatch = Stopwatch.StartNew();
            AdsMutateResult platformResult;
            if (isKeyword)
            {
                // Each keyword operation is an Update that carries the new bid both on the
                // operation and on its rebuilt entry. The entry is marked group level and
                // non-negative, which matches the structural check that skips negative keywords.
                AdsKeywordApplyRequest request = new AdsKeywordApplyRequest
                {
                    ExternalAccountId = account.ExternalId,
                    ExternalCampaignId = first.Campaign.ExternalId,
                    ExternalGroupId = first.ExternalGroupId,
                    Operations = rows.Select(x => new AdsKeywordOperation
                    {
                        Kind = AdsKeywordOperationKind.Update,
                        LocalId = x.Target.EntityId,
                        ExternalId = x.Target.ExternalId,
                        CpcBid = x.NewBid,
                        FieldMaskPaths = new List<string> { CpcBidFieldMask },
                        Keyword = new AdsKeywordEntry
                        {
                            LocalId = x.Target.EntityId,
                            ExternalId = x.Target.ExternalId,
                            Level = AdsEntityLevel.Group,
                            IsNegative = false,
                            Text = x.Target.Name,
                            MatchType = x.Target.MatchType,
                            CpcBid = x.NewBid
                        }
                    }).ToList()
                };
                // The adapter receives validateOnly and decides itself whether to dry-run.
                platformResult = await adapter.ApplyKeywordsAsync(connection, request, validateOnly, cancellationToken);
            }
            else
            {
                // The group request carries no campaign id; each operation addresses a group by
                // the target's own ExternalId.
                AdsGroupBidApplyRequest request = new AdsGroupBidApplyRequest
                {
                    ExternalAccountId = account.ExternalId,
                    Operations = rows.Select(x => new AdsGroupBidOperation
                    {
                        ExternalGroupId = x.Target.ExternalId,
                        CpcBid = x.NewBid,
                        GroupName = x.Target.Name
                    }).ToList()
                };
                platformResult = await adapter.UpdateGroupBidsAsync(connection, request, validateOnly, cancellationToken);
            }
            stopwatch.Stop();

            // One entry per batch, attached at campaign level to the first row's campaign.
            // RecordCount is the batch size, and the raw response is kept only on a real apply.
            await WriteSyncLogSafelyAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = account.AdsConnectionId,
                AdsAccountId = account.Id,
                Platform = first.Campaign.Platform,
                Direction = AdsSyncDirection.LocalToPlatform,
                EntityLevel = AdsEntityLevel.Campaign,
                EntityId = first.Campaign.Id,
                Action = isKeyword
                    ? (validateOnly ? PreviewKeywordAction : ApplyKeywordAction)
                    : (validateOnly ? PreviewGroupAction : ApplyGroupAction),
                Endpoint = isKeyword ? KeywordBidEndpoint : GroupBidEndpoint,
                IsSuccess = platformResult.Success,
                ErrorMessage = platformResult.Success ? null : platformResult.Message,
                PlatformErrorCode = platformResult.PlatformErrorCode,
                ResponseJson = validateOnly ? null : platformResult.RawResponseJson,
                DurationMs = stopwatch.ElapsedMilliseconds,
                RecordCount = rows.Count,
                CreatedBy = userId,
                CreatedByUserName = userName
            });

            return platformResult;
        }

        /// <summary>
        /// Nhật ký chỉ để truy vết, không được phép làm hỏng việc chính: lỗi khi ghi nhật ký
        /// chỉ được ghi cảnh báo, vì nền tảng có thể đã nhận thao tác.
        /// </summary>
        private async Task WriteSyncLogSafelyAsync(AdsSyncLogEntry entry)
        {
            try
            {
                await _syncLogService.WriteAsync(entry);
            }
            catch (Exception ex)
            {
                // The failure is swallowed, so the caller still receives the platform result
                // unchanged.
                _logger.LogWarning(ex, "Không ghi được nhật ký đồng bộ cho thao tác {Action}", entry.Action);
            }
        }

        /// <summary>
        /// Keyword targets are recognised by a non-null Keyword; group targets always carry
        /// GroupEntity from FromGroup. The entity updated is the one loaded at the start, with
        /// SyncStatus set to Synced because the platform now holds the same bid.
        /// </summary>
        private async Task SaveLocalBidAsync(BidTarget target, decimal newBid, int userId, string userName)
        {
            // One timestamp is used for both LastSyncedAt and UpdatedTime so the two always match.
            DateTimeOffset now = DateTimeOffset.Now;
            if (target.Keyword != null)
            {
                target.Keyword.CpcBid = newBid;
                target.Keyword.LastSyncedAt = now;
                target.Keyword.SyncStatus = AdsSyncStatus.Synced;
                target.Keyword.UpdatedTime = now;
                target.Keyword.UpdatedBy = userId;
                target.Keyword.UpdatedByUserName = userName;
                await _keywordRepository.UpdateAsync(target.Keyword);
            }
            else
            {
                AdsGroup group = target.GroupEntity;
                group.CpcBid = newBid;
                group.LastSyncedAt = now;
                group.SyncStatus = AdsSyncStatus.Synced;
                group.UpdatedTime = now;
                group.UpdatedBy = userId;
                group.UpdatedByUserName = userName;
                await _groupRepository.UpdateAsync(group);
            }
        }

        /// <summary>Lý do không xử lý được, tính TRƯỚC khi đụng tới giá trị.</summary>
        /// <returns>null nếu được xử lý tiếp.</returns>
        private string StructuralSkipReason(BidTarget target, bool isKeyword)
        {
            // The order matters: account and connection are null-checked before their Name or
            // Status is read, and the adapter is checked before its capabilities are used.
            string entity = isKeyword ? "từ khoá" : "nhóm";
            AdsAccount account = target.Account;
            AdsConnection connection = account?.AdsConnection;
            if (account == null || account.IsDeleted || connection == null || connection.IsDeleted)
            {
                return "chiến dịch chưa gắn tài khoản quảng cáo hoặc kết nối đã bị xoá.";
            }
            // Manager accounts hold no bids, so rows under them are skipped rather than sent.
            if (account.IsManager)
            {
                return "\"" + account.Name + "\" là tài khoản quản lý (MCC) nên không chứa giá thầu. Hãy chọn dòng của tài khoản con.";
            }
            if (!account.IsActive)
            {
                return "tài khoản \"" + account.Name + "\" đã tắt đồng bộ — bật lại ở trang Tài khoản trước.";
            }
            // Any connection status other than Active skips the row; the status description is
            // shown to the user.
            if (connection.Status != AdsConnectionStatus.Active)
            {
                return $"kết nối \"{connection.Name}\" đang ở trạng thái \"{EnumHelper.GetDescription(connection.Status)}\" — sửa kết nối trước.";
            }
            if (string.IsNullOrWhiteSpace(target.Campaign.ExternalId))
            {
                return "chiến dịch chưa được đẩy lên nền tảng. Hãy đẩy chiến dịch lên trước rồi đổi giá thầu.";
            }
            // A null adapter is handled here, and SendBatchAsync and StrategyWarningFor depend on
            // it.
            IAdsPlatformAdapter adapter = _adapterFactory.TryGetAdapter(target.Campaign.Platform);
            if (adapter == null)
            {
                return "nền tảng " + EnumHelper.GetDescription(target.Campaign.Platform) + " chưa được hỗ trợ.";
            }
            AdsPlatformCapabilities capabilities = adapter.GetCapabilities();
            // The capability checked depends on the level: a keyword bid and a group bid are
            // allowed separately.
            bool canEditBid = isKeyword ? capabilities.CanEditKeywordBid : capabilities.CanEditGroupBid;
            if (!canEditBid)
            {
                return $"nền tảng {EnumHelper.GetDescription(target.Campaign.Platform)} chưa hỗ trợ đổi giá thầu {entity} từ LADA.";
            }
            if (isKeyword)
            {
                if (target.IsNegative)
                {
                    return "là từ khoá phủ định nên không có giá thầu để đổi.";
                }
                // Without the keyword's external group id, the batch key and request in
                // SendBatchAsync would have no group to address.
                if (string.IsNullOrWhiteSpace(target.ExternalGroupId))
                {
                    return "chưa gắn nhóm quảng cáo trên nền tảng nên không xác định được nơi đổi giá thầu. Hãy đồng bộ lại từ khoá từ nền tảng rồi thử lại.";
                }
            }
            // Only entities that are Synced and already have an external id proceed; any other
            // sync status skips the row at both levels.
            if (target.SyncStatus != AdsSyncStatus.Synced || string.IsNullOrWhiteSpace(target.ExternalId))
            {
                return entity + " chưa đẩy lên nền tảng (hoặc đang có thay đổi chưa đồng bộ) — đẩy lên rồi mới đổi được giá thầu.";
            }
            return null;
        }

        /// <summary>
        /// Cảnh báo trên từng dòng theo chiến lược đặt giá của chiến dịch. Không bỏ qua dòng,
        /// chỉ cảnh báo.
        /// </summary>
        private string StrategyWarningFor(BidTarget target)
        {
            // Reached only for rows that passed the structural checks, so the null branch is
            // defensive. The classification uses only the campaign's strategy, even for keyword
            // rows.
            IAdsPlatformAdapter adapter = _adapterFactory.TryGetAdapter(target.Campaign.Platform);
            AdsPlatformCapabilities capabilities = adapter?.GetCapabilities();
            if (capabilities == null)
            {
                return null;
            }
            string effective = target.Campaign.BiddingStrategy;
            AdsGroupBidSupport support = capabilities.ClassifyGroupBid(effective);
            // An unknown class gets one of two messages, depending on whether any strategy text
            // was stored on the campaign.
            if (support == AdsGroupBidSupport.Unknown)
            {
                if (!string.IsNullOrWhiteSpace(effective))
                {
                    return "Chưa xác định được chiến lược \"" + effective + "\" có dùng giá thầu này hay không. Giá vẫn được ghi; hãy đối chiếu trên giao diện nền tảng sau khi đổi.";
                }
                return "Chưa đọc được chiến lược đặt giá của chiến dịch nên chưa biết giá "
                    + "thầu này có tác dụng không. Hãy đồng bộ lại chiến dịch từ nền tảng.";
            }
            // An ignored bid is still sent and saved; only the warning text tells the user it may
            // have no effect.
            if (support == AdsGroupBidSupport.Ignored)
            {
                return "Chiến dịch dùng chiến lược \"" + effective + "\" — chiến lược này tự đặt giá cho từng phiên đấu giá nên giá thầu bạn đổi sẽ được lưu nhưng không ảnh hưởng phân phối.";
            }
            return null;
        }

        /// <summary>
        /// Ánh xạ <c>EntityId → Expectation</c> từ model; <c>null</c> ở chế độ xem trước hoặc
        /// nếu không có thông tin. Nếu cùng một EntityId xuất hiện nhiều lần, giữ bản đầu tiên.
        /// </summary>
        private static Dictionary<Guid, AdsBulkBidExpectation> BuildExpectationMap(AdsBulkBidModel model, bool validateOnly)
        {
            if (validateOnly)
            {
                return null;
            }
            // With no expectations supplied, the map is null and the apply loop runs no staleness
            // checks, so every row goes straight to the calculator.
            List<AdsBulkBidExpectation> expected = model.ExpectedOldBids;
            if (expected == null || expected.Count == 0)
            {
                return null;
            }
            Dictionary<Guid, AdsBulkBidExpectation> map = new Dictionary<Guid, AdsBulkBidExpectation>();
            // Null slots are skipped. Entries for ids outside the selection simply never get
            // looked up.
            foreach (AdsBulkBidExpectation slot in expected)
            {
                if (slot == null)
                {
                    continue;
                }
                map.TryAdd(slot.EntityId, slot);
            }
            return map;
        }

        /// <summary>
        /// Cảnh báo khi giá mới thay đổi đột biến so với giá cũ (ngưỡng do
        /// <see cref="AdsBulkBidCalculator.IsSpike"/> quyết định). Chỉ cảnh báo, không chặn.
        /// </summary>
        private static string SpikeWarningFor(BidTarget target, decimal newBid)
        {
            // The division below relies on IsSpike returning false whenever OldBid is null or
            // zero.
            if (!AdsBulkBidCalculator.IsSpike(target.OldBid, newBid, target.CurrencyCode))
            {
                return null;
            }
            // Tỉ số chỉ để cho người dùng cảm nhận độ lớn.
            decimal ratio = Math.Round(newBid / target.OldBid.Value, 1);
            // Math.Round rounds midpoints to even and "0.#" drops a trailing zero, so 2.5 prints
            // "2.5", 3.0 prints "3", and 2.45 rounds to 2.4.
            return $"Giá mới gấp {ratio:0.#} lần giá hiện tại "
                + $"({FormatBid(target.OldBid, target.CurrencyCode)} → {FormatBid(newBid, target.CurrencyCode)}). "
                + "Kiểm lại xem có gõ thừa số 0 không.";
        }

        /// <summary>Số chữ số thập phân lấy theo tiền tệ.</summary>
        private static string FormatBid(decimal? bid, string currencyCode)
        {
            // A null bid prints a fixed phrase instead of a number.
            if (bid == null)
            {
                return "kế thừa nhóm";
            }
            int decimals = AdsBulkBidCalculator.DecimalsFor(currencyCode);
            // "N" formatting uses the current culture's separators; with 2 decimals and code
            // "USD", 1234.5 becomes something like "1,234.50 USD". A blank code leaves no suffix.
            string core = bid.Value.ToString("N" + decimals);
            string suffix = (currencyCode ?? string.Empty).Trim();
            return string.IsNullOrEmpty(suffix) ? core : core + " " + suffix;
        }

        /// <summary>
        /// Gộp cảnh báo chiến lược đặt giá của các dòng thành một cảnh báo cấp lô.
        /// </summary>
        private static string BuildBatchStrategyWarning(List<AdsBulkBidRow> rows)
        {
            // The denominator counts every row, including skipped ones. Only pending rows ever get
            // a StrategyWarning, so 3 warned rows out of 10 give "3/10".
            int count = rows.Count(x => !string.IsNullOrEmpty(x.StrategyWarning));
            if (count == 0) return null;
            return $"{count}/{rows.Count} dòng thuộc chiến dịch dùng chiến lược đặt giá tự động. "
                + "Giá thầu vẫn được ghi lên nền tảng nhưng có thể không ảnh hưởng phân phối — xem cột ghi chú của từng dòng.";
        }

        private static string BuildMessage(AdsBulkBidResult result, bool validateOnly, bool isKeyword)
        {
            // Optional parts are appended only when their count is above zero. For example, an
            // apply with 8 changed and 2 skipped out of 10 groups reads "… 8/10 nhóm, bỏ qua 2."
            string entity = isKeyword ? "từ khoá" : "nhóm";
            string verb = validateOnly ? "Kiểm tra trước: " + result.ChangedCount + "/" + result.Rows.Count + " " + entity + " đổi được giá thầu" : "Đã đổi giá thầu " + result.ChangedCount + "/" + result.Rows.Count + " " + entity;
            string message = verb
                + (result.SkippedCount > 0 ? $", bỏ qua {result.SkippedCount}" : string.Empty)
                + (result.FailedCount > 0 ? $", thất bại {result.FailedCount}" : string.Empty)
                + (validateOnly ? ". Giá thầu trên nền tảng chưa bị sửa." : ".")
                + (result.StaleCount > 0
                    ? $" Trong đó {result.StaleCount} dòng bị bỏ qua vì giá thầu đã đổi từ lúc xem trước"
                      + " — hãy kiểm tra trước lại rồi xác nhận trên bảng mới."
                    : string.Empty)
                + (result.PlatformOnlyCount > 0 ? $" Cảnh báo: {result.PlatformOnlyCount} dòng đã đổi trên nền tảng nhưng LADA chưa ghi lại được — đừng chạy lại lô này, hãy đồng bộ lại từ nền tảng." : string.Empty);
            return message;
        }

        private static AdsBulkBidResult Reject(AdsBulkBidResult result, string message)
        {
            // Every call happens before any row is added, so a rejected result always has empty
            // Rows and no platform call.
            result.Rejected = true;
            result.Result = Result.Fail;
            result.Message = message;
            return result;
        }

        private static AdsBulkBidRow NewRow(BidTarget target)
        {
            // GroupName stays null for group rows, since FromGroup never sets it.
            return new AdsBulkBidRow
            {
                EntityId = target.EntityId,
                Name = target.Name,
                CampaignName = target.Campaign.Name,
                GroupName = target.GroupName,
                OldBid = target.OldBid,
                CurrencyCode = target.CurrencyCode
            };
        }

        private async Task<List<BidTarget>> LoadGroupTargetsAsync(List<Guid> ids, CancellationToken cancellationToken)
        {
            // A single query loads the whole chain that the structural checks and SendBatchAsync
            // read; ids that don't match simply return no row.
            List<AdsGroup> found = await _groupRepository.Query()
                .Include(x => x.AdsCampaign)
                    .ThenInclude(c => c.AdsAccount)
                        .ThenInclude(a => a.AdsConnection)
                .Where(x => ids.Contains(x.Id))
                .ToListAsync(cancellationToken);
            // Groups without a campaign are dropped here, so RunAsync reports them as missing
            // rather than failing later on Campaign access.
            return found.Where(x => x.AdsCampaign != null).Select(BidTarget.FromGroup).ToList();
        }

        private async Task<List<BidTarget>> LoadKeywordTargetsAsync(List<Guid> ids, CancellationToken cancellationToken)
        {
            // Also includes the keyword's group, which is the source of GroupName and
            // ExternalGroupId.
            List<AdsKeyword> found = await _keywordRepository.Query()
                .Include(x => x.AdsCampaign)
                    .ThenInclude(c => c.AdsAccount)
                        .ThenInclude(a => a.AdsConnection)
                .Include(x => x.AdsGroup)
                .Where(x => ids.Contains(x.Id))
                .ToListAsync(cancellationToken);
            return found.Where(x => x.AdsCampaign != null).Select(BidTarget.FromKeyword).ToList();
        }

        /// <summary>
        /// Gives group and keyword rows one shape. GroupEntity is filled only for groups, and
        /// Keyword, GroupName, ExternalGroupId and IsNegative only for keywords.
        /// </summary>
        private sealed class BidTarget
        {
            public Guid EntityId { get; set; }
            public string Name { get; set; } = string.Empty;
            public AdsCampaign Campaign { get; set; }
            public AdsAccount Account { get; set; }
            public AdsGroup GroupEntity { get; set; }
            public AdsKeyword Keyword { get; set; }
            public string GroupName { get; set; }
            /// <summary>
            /// May be null; FormatBid, the staleness comparison and the spike check all treat null
            /// as "no bid".
            /// </summary>
            public decimal? OldBid { get; set; }
            public string CurrencyCode { get; set; }
            public string ExternalId { get; set; }
            public string ExternalGroupId { get; set; }
            /// <summary>
            /// Phrase is only an initial value; FromKeyword always overwrites it, and group rows
            /// never read it.
            /// </summary>
            public AdsKeywordMatchType MatchType { get; set; } = AdsKeywordMatchType.Phrase;
            public AdsSyncStatus SyncStatus { get; set; }
            public bool IsNegative { get; set; }

            public static BidTarget FromGroup(AdsGroup group)
            {
                // The currency falls back from the group to its campaign to the account, e.g.
                // group null and campaign "VND" gives "VND"; it stays null if all three are null.
                return new BidTarget
                {
                    EntityId = group.Id,
                    Name = group.Name,
                    Campaign = group.AdsCampaign,
                    Account = group.AdsCampaign.AdsAccount,
                    GroupEntity = group,
                    OldBid = group.CpcBid,
                    CurrencyCode = group.CurrencyCode ?? group.AdsCampaign.CurrencyCode ?? group.AdsCampaign.AdsAccount?.CurrencyCode,
                    ExternalId = group.ExternalId,
                    SyncStatus = group.SyncStatus
                };
            }

            public static BidTarget FromKeyword(AdsKeyword keyword)
            {
                // GroupName and ExternalGroupId are null when the keyword has no group, and a null
                // ExternalGroupId later leads StructuralSkipReason to skip the row.
                return new BidTarget
                {
                    EntityId = keyword.Id,
                    Name = keyword.Text,
                    Campaign = keyword.AdsCampaign,
                    Account = keyword.AdsCampaign.AdsAccount,
                    Keyword = keyword,
                    GroupName = keyword.AdsGroup?.Name,
                    OldBid = keyword.CpcBid,
                    CurrencyCode = keyword.CurrencyCode ?? keyword.AdsCampaign.CurrencyCode ?? keyword.AdsCampaign.AdsAccount?.CurrencyCode,
                    ExternalId = keyword.ExternalId,
                    ExternalGroupId = keyword.AdsGroup?.ExternalId,
                    MatchType = keyword.MatchType,
                    SyncStatus = keyword.SyncStatus,
                    IsNegative = keyword.IsNegative
                };
            }
        }
    }
}
