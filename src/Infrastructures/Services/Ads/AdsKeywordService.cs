/*
 * Keeps a local copy of an ad campaign's keywords and negative keywords and reconciles it with an
 * external ads platform through a per-platform adapter. The read methods query the keyword
 * repository and attach the adapter's capability flags through BuildContext. The edit methods
 * (create, bulk create, delete) only change local rows and their sync status, and they validate
 * the whole scope with AdsKeywordDiff first. ApplyCoreAsync reads the platform's current keywords
 * for one scope, diffs them against the local rows, and sends the mutations, either for real or as
 * a validate-only dry run. After a real write it marks the rows synced and calls
 * SyncFromPlatformAsync to read the result back. A scope is either one ad group (all of its
 * keywords) or a campaign (its rows with no group), and every platform call is recorded through
 * LogAsync.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public class AdsKeywordService : IAdsKeywordService
{
    /// <summary>
    /// These are the default endpoint and action that LogAsync records, so read-from-platform log
    /// entries need to pass nothing extra.
    /// </summary>
    private const string KeywordEndpoint = "GoogleAdsService.Search/ad_group_criterion";
    private const string SyncAction = "SyncKeywords";

    /// <summary>
    /// Apply logs override the defaults with this endpoint, and ApplyCoreAsync chooses
    /// PreviewAction or ApplyAction according to validateOnly.
    /// </summary>
    private const string MutateEndpoint = "GoogleAdsService.Mutate/keyword_criterion";
    private const string PreviewAction = "PreviewApplyKeywords";
    private const string ApplyAction = "ApplyKeywords";

    /// <summary>
    /// This fixed user-facing notice is copied by BuildContext into every context and view result,
    /// whatever the platform or scope.
    /// </summary>
    private const string SharedSetNote =
        "LADA chưa đọc được danh sách từ khoá phủ định dùng chung (shared set) của nền tảng. Nếu tài khoản có dùng danh sách dùng chung, các từ khoá trong đó vẫn đang loại trừ truy vấn thật nhưng không hiện ở đây — hãy kiểm tra thêm trên nền tảng.";

    private readonly IRepository<AdsKeyword> _keywordRepository;
    private readonly IRepository<AdsCampaign> _campaignRepository;
    private readonly IRepository<AdsGroup> _groupRepository;
    private readonly IRepository<AdsMetricDaily> _metricRepository;
    /// <summary>
    /// TryGetAdapter may return null for a platform with no adapter, and every caller here handles
    /// that case instead of assuming an adapter exists.
    /// </summary>
    private readonly IAdsPlatformAdapterFactory _adapterFactory;
    /// <summary>
    /// Every fetch or mutate attempt, successful or failed, is written through this service by
    /// LogAsync.
    /// </summary>
    private readonly IAdsSyncLogService _syncLogService;
    private readonly ILogger<AdsKeywordService> _logger;

    public AdsKeywordService(
        IRepository<AdsKeyword> keywordRepository,
        IRepository<AdsCampaign> campaignRepository,
        IRepository<AdsGroup> groupRepository,
        IRepository<AdsMetricDaily> metricRepository,
        IAdsPlatformAdapterFactory adapterFactory,
        IAdsSyncLogService syncLogService,
        ILogger<AdsKeywordService> logger)
    {
        _keywordRepository = keywordRepository;
        _campaignRepository = campaignRepository;
        _groupRepository = groupRepository;
        _metricRepository = metricRepository;
        _adapterFactory = adapterFactory;
        _syncLogService = syncLogService;
        _logger = logger;
    }

    /// <summary>
    /// Builds one filtered keyword query from the smart-table predicate object, where each non-null
    /// property adds one Where clause. It sorts by Text ascending when no sort is given, then pages
    /// and projects the rows through ToSmartTableResultAsync and ToItem. Soft-deleted keywords are
    /// always excluded.
    /// </summary>
    public async Task<SmartTableResult<AdsKeywordItem>> SearchAsync(SmartTableParam param, CancellationToken cancellationToken = default)
    {
        var query = _keywordRepository.Query()
            .Include(x => x.AdsCampaign)
            .Include(x => x.AdsGroup)
            .Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject != null)
        {
            // Member access on the dynamic object is resolved at run time, so each cast below
            // converts whatever value the binder produced for that property.
            dynamic s = param.Search.PredicateObject;

            if (s.Keyword != null)
            {
                // A keyword that is blank after trimming adds no filter, so it behaves as if no
                // keyword were given.
                var keywordText = ((string)s.Keyword).Trim();

                if (!string.IsNullOrEmpty(keywordText))
                {
                    // The escaped text is wrapped in % to give a contains match; for example,
                    // "50%_off" becomes "%50[%][_]off%".
                    var pattern = $"%{EscapeLikePattern(keywordText)}%";
                    query = query.Where(x => EF.Functions.Like(x.Text, pattern));
                }
            }

            if (s.AdsCampaignId != null)
            {
                var campaignId = (Guid)s.AdsCampaignId;
                query = query.Where(x => x.AdsCampaignId == campaignId);
            }

            if (s.AdsGroupId != null)
            {
                var groupId = (Guid)s.AdsGroupId;
                query = query.Where(x => x.AdsGroupId == groupId);
            }

            if (s.HasGroup != null)
            {
                bool hasGroup = (bool)s.HasGroup;
                // HasGroup=true keeps only ad-group-level rows, and false keeps only
                // campaign-level rows, which have no group.
                query = hasGroup ? query.Where(x => x.AdsGroupId != null) : query.Where(x => x.AdsGroupId == null);
            }

            if (s.AdsAccountId != null)
            {
                int accountId = (int)s.AdsAccountId;
                query = query.Where(x => x.AdsAccountId == accountId);
            }

            if (s.Platform != null)
            {
                int platform = (int)s.Platform;
                // Enum filters arrive as plain numbers, so both sides are compared as int.
                query = query.Where(x => (int)x.Platform == platform);
            }

            if (s.Level != null)
            {
                int level = (int)s.Level;
                query = query.Where(x => (int)x.Level == level);
            }

            if (s.MatchType != null)
            {
                int matchType = (int)s.MatchType;
                query = query.Where(x => (int)x.MatchType == matchType);
            }

            if (s.Status != null)
            {
                int status = (int)s.Status;
                query = query.Where(x => (int)x.Status == status);
            }

            if (s.SyncStatus != null)
            {
                int syncStatus = (int)s.SyncStatus;
                query = query.Where(x => (int)x.SyncStatus == syncStatus);
            }

            if (s.IsNegative != null)
            {
                bool isNegative = (bool)s.IsNegative;
                query = query.Where(x => x.IsNegative == isNegative);
            }
        }

        // This writes the default sort into the caller's param object, so the caller sees Text
        // ascending afterwards.
        if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
        {
            param.Sort = new Lada.Framework.DTO.SmartTable.Sort
            {
                Predicate = nameof(AdsKeyword.Text),
                Reverse = false
            };
        }

        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

        return result;
    }

    /// <summary>
    /// Returns header data and counts for one scope without loading the keyword rows. When groupId
    /// is given, the group's own campaign replaces the campaignId argument. A missing group or
    /// campaign yields an empty result rather than an error.
    /// </summary>
    public async Task<AdsKeywordContextResult> GetContextAsync(
        Guid campaignId,
        Guid? groupId,
        CancellationToken cancellationToken = default)
    {
        AdsGroup? group = null;

        if (groupId.HasValue)
        {
            group = await _groupRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == groupId.Value && !x.IsDeleted, cancellationToken);

            if (group == null)
            {
                return new AdsKeywordContextResult();
            }

            // The group decides the campaign, so a mismatched campaignId argument cannot mix one
            // campaign's header with another campaign's group.
            campaignId = group.AdsCampaignId;
        }

        var campaign = await LoadCampaignAsync(campaignId, cancellationToken);

        if (campaign == null)
        {
            return new AdsKeywordContextResult();
        }

        var context = BuildContext(campaign, group);

        var scope = _keywordRepository.Query()
            .Where(x => !x.IsDeleted);

        // The filter matches LoadScopeAsync: a group scope takes all of the group's rows, and a
        // campaign scope takes only rows with no group.
        scope = groupId.HasValue
            ? scope.Where(x => x.AdsGroupId == groupId.Value)
            : scope.Where(x => x.AdsCampaignId == campaignId && x.AdsGroupId == null);

        // GroupBy on a constant folds the whole scope into a single group, so all four aggregates
        // come back from one query. An empty scope yields no group and agg is null.
        var agg = await scope
            .GroupBy(_ => 1)
            .Select(g => new
            {
                KeywordCount = g.Count(x => !x.IsNegative),
                NegativeCount = g.Count(x => x.IsNegative),
                PendingCount = g.Count(x => (x.ExternalId == null || x.ExternalId == "")
                                         || x.SyncStatus != AdsSyncStatus.Synced),
                LastSyncedAt = g.Max(x => x.LastSyncedAt)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // When agg is null the counts keep their defaults and LastSyncedAt stays unset.
        if (agg != null)
        {
            context.KeywordCount = agg.KeywordCount;
            context.NegativeKeywordCount = agg.NegativeCount;
            context.HasPendingChanges = agg.PendingCount > 0;
            context.LastSyncedAt = agg.LastSyncedAt;
        }

        // A campaign view also reports the negatives placed in this campaign's ad groups, since
        // those are outside the campaign scope counted above.
        if (!groupId.HasValue)
        {
            context.GroupLevelNegativeKeywordCount = await _keywordRepository.Query()
                .CountAsync(x => x.AdsCampaignId == campaignId
                              && x.AdsGroupId != null
                              && x.IsNegative
                              && !x.IsDeleted, cancellationToken);
        }

        return context;
    }

    /// <summary>
    /// Unlike the campaign scope used by apply, this loads every non-deleted keyword of the
    /// campaign, group-level rows included, and builds the header with no group.
    /// </summary>
    public async Task<AdsKeywordViewResult> GetByCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
    {
        var campaign = await LoadCampaignAsync(campaignId, cancellationToken);

        if (campaign == null)
        {
            return new AdsKeywordViewResult();
        }

        var entities = await _keywordRepository.Query()
            .Include(x => x.AdsGroup)
            .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
            .ToListAsync(cancellationToken);

        var view = BuildView(campaign, group: null, entities);

        view.AdsCampaignName = campaign.Name;

        return view;
    }

    /// <summary>
    /// The group is looked up first, and its campaign is the one loaded, so the header always
    /// matches the group.
    /// </summary>
    public async Task<AdsKeywordViewResult> GetByGroupAsync(Guid groupId, CancellationToken cancellationToken = default)
    {
        var group = await _groupRepository.Query()
            .FirstOrDefaultAsync(x => x.Id == groupId && !x.IsDeleted, cancellationToken);

        if (group == null)
        {
            return new AdsKeywordViewResult();
        }

        var campaign = await LoadCampaignAsync(group.AdsCampaignId, cancellationToken);

        if (campaign == null)
        {
            return new AdsKeywordViewResult();
        }

        var entities = await _keywordRepository.Query()
            .Include(x => x.AdsGroup)
            .Where(x => x.AdsGroupId == groupId && !x.IsDeleted)
            .ToListAsync(cancellationToken);

        var view = BuildView(campaign, group, entities);

        return view;
    }

    /// <summary>
    /// This is generic so that the view result, which derives from the context result, gets the
    /// same header fields without copying them. Every capability flag falls back to false, and
    /// MaxKeywordsPerGroup falls back to 0, when the platform has no adapter.
    /// </summary>
    private T BuildContext<T>(AdsCampaign campaign, AdsGroup? group) where T : AdsKeywordContextResult, new()
    {
        var context = new T
        {
            AdsCampaignId = campaign.Id,
            AdsCampaignName = campaign.Name,
            AdsGroupId = group?.Id,
            AdsGroupName = group?.Name,
            Platform = campaign.Platform,
            AccountName = campaign.AdsAccount?.Name,
            CurrencyCode = campaign.AdsAccount?.CurrencyCode,
            IsManagerAccount = campaign.AdsAccount?.IsManager ?? false,
            IsCampaignPublished = !string.IsNullOrWhiteSpace(campaign.ExternalId),
            IsGroupPublished = group != null && !string.IsNullOrWhiteSpace(group.ExternalId),
            SharedSetNote = SharedSetNote
        };

        // A null adapter gives null capabilities, which the ?? fallbacks below turn into "not
        // supported".
        var capabilities = _adapterFactory.TryGetAdapter(campaign.Platform)?.GetCapabilities();

        context.CanFetchKeywords = capabilities?.CanFetchKeywords ?? false;
        context.CanEditKeywords = capabilities?.CanEditKeywords ?? false;
        context.SupportsNegativeKeywords = capabilities?.SupportsNegativeKeywords ?? false;
        context.SupportsCampaignLevelNegativeKeywords = capabilities?.SupportsCampaignLevelNegativeKeywords ?? false;
        context.SupportsValidateOnly = capabilities?.SupportsValidateOnly ?? false;
        context.MaxKeywordsPerGroup = capabilities?.CreativeLimits?.MaxKeywordsPerGroup ?? 0;

        return context;
    }

    private AdsKeywordContextResult BuildContext(AdsCampaign campaign, AdsGroup? group) => BuildContext<AdsKeywordContextResult>(campaign, group);

    /// <summary>
    /// Sorts keywords before negatives (false orders before true), then by text in the current
    /// culture. It splits them into two lists and recomputes counts, pending state and last sync
    /// time in memory, using the same rules as GetContextAsync.
    /// </summary>
    private AdsKeywordViewResult BuildView(AdsCampaign campaign, AdsGroup? group, List<AdsKeyword> entities)
    {
        var items = entities
            .OrderBy(x => x.IsNegative)
            .ThenBy(x => x.Text, StringComparer.CurrentCulture)
            .Select(x => x.ToItem())
            .ToList();

        var view = BuildContext<AdsKeywordViewResult>(campaign, group);

        view.Keywords = items.Where(x => !x.IsNegative).ToList();
        view.NegativeKeywords = items.Where(x => x.IsNegative).ToList();
        view.KeywordCount = view.Keywords.Count;
        view.NegativeKeywordCount = view.NegativeKeywords.Count;
        view.HasPendingChanges = items.Any(x => string.IsNullOrWhiteSpace(x.ExternalId)
                                             || x.SyncStatus != AdsSyncStatus.Synced);
        // DefaultIfEmpty makes Max return default(DateTimeOffset) instead of throwing when no row
        // has a sync time.
        view.LastSyncedAt = items
            .Where(x => x.LastSyncedAt.HasValue)
            .Select(x => x.LastSyncedAt!.Value)
            .DefaultIfEmpty()
            .Max();

        // That default value is turned back into null. For example, a scope whose rows were all
        // created locally and never synced reports LastSyncedAt = null, not the minimum date.
        if (view.LastSyncedAt == default(DateTimeOffset))
        {
            view.LastSyncedAt = null;
        }

        return view;
    }

    /// <summary>Thoát ký tự đại diện của LIKE (<c>%</c>, <c>_</c>, <c>[</c>) để người dùng tìm đúng từ có chứa các ký tự đó thay vì bị hiểu là cú pháp tìm kiếm.</summary>
    private static string EscapeLikePattern(string value)
    {
        // "[" must be escaped first; otherwise the brackets added for % and _ would be escaped
        // again, and "%" would end up as "[[]%]" instead of "[%]".
        return value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
    }

    /// <summary>
    /// Reads every keyword of the campaign from the platform (group id null) and merges them into
    /// local rows. It inserts unknown ids, updates matched rows, and soft-deletes local rows whose
    /// id the platform no longer returns. The precondition checks run in order and each returns a
    /// failed result before any platform call. It is also called by ApplyCoreAsync after a real
    /// write to confirm the outcome.
    /// </summary>
    public async Task<AdsKeywordSyncResult> SyncFromPlatformAsync(Guid campaignId, int userId, string userName,
        CancellationToken cancellationToken = default)
    {
        var campaign = await LoadCampaignAsync(campaignId, cancellationToken);

        if (campaign == null)
        {
            return SyncFailed("Không tìm thấy chiến dịch cần đồng bộ từ khoá.");
        }

        var account = campaign.AdsAccount;

        if (account?.AdsConnection == null)
        {
            return SyncFailed("Chiến dịch chưa gắn với tài khoản quảng cáo có kết nối nên không đọc được từ khoá.");
        }

        if (string.IsNullOrWhiteSpace(campaign.ExternalId))
        {
            return SyncFailed($"Chiến dịch \"{campaign.Name}\" chưa có trên nền tảng nên chưa có từ khoá nào để đọc về.");
        }

        var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);

        if (adapter == null)
        {
            return SyncFailed($"Chưa có bộ kết nối cho nền tảng {EnumHelper.GetDescription(campaign.Platform)} nên không đọc được từ khoá.");
        }

        var capabilities = adapter.GetCapabilities();

        if (!capabilities.CanFetchKeywords)
        {
            return SyncFailed($"{capabilities.DisplayName} không cho đọc danh sách từ khoá qua API nên không đồng bộ được.");
        }

        // Manager accounts hold no keywords, so the fetch is refused before the platform is
        // contacted.
        if (account.IsManager)
        {
            return SyncFailed($"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa từ khoá. Hãy chọn một tài khoản quảng cáo nằm dưới nó.");
        }

        var stopwatch = Stopwatch.StartNew();

        List<AdsKeywordDto> remote;

        try
        {
            remote = await adapter.FetchKeywordsAsync(account.AdsConnection, account.ExternalId, campaign.ExternalId,
                externalGroupId: null, cancellationToken);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // An adapter may put a platform error code under this Data key; a blank code is stored
            // as null.
            var platformCode = ex.Data["PlatformErrorCode"] as string;

            await LogAsync(campaign, account, false, ex.Message, string.IsNullOrWhiteSpace(platformCode) ? null : platformCode,
                stopwatch.ElapsedMilliseconds, 0, userId, userName, null);

            _logger.LogError(ex, "Đọc từ khoá từ nền tảng thất bại. CampaignId={CampaignId}", campaignId);

            // On a failed read, every live keyword of the campaign gets the error message.
            // MarkErrorAsync leaves SyncStatus unchanged.
            var errorEntities = await _keywordRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
                .ToListAsync(cancellationToken);

            await MarkErrorAsync(errorEntities, ex.Message, userId, userName, cancellationToken);

            return SyncFailed($"Không đọc được từ khoá từ nền tảng: {ex.Message}");
        }

        stopwatch.Stop();

        var groups = await _groupRepository.Query()
            .Where(x => x.AdsCampaignId == campaignId && !x.IsDeleted)
            .ToListAsync(cancellationToken);

        // Groups are indexed by platform id using ordinal comparison; if two local groups share an
        // id, the first one wins.
        var groupByExternalId = groups
            .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId))
            .GroupBy(x => x.ExternalId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Rows deleted locally since their last sync but still holding a platform id are loaded
        // too, so their pending removal is kept instead of the platform keyword being inserted again.
        var existingList = await _keywordRepository.QueryAll()
            .Where(x => x.AdsCampaignId == campaignId && (!x.IsDeleted || (x.ExternalId != null && x.ExternalId != ""
                && (x.LastSyncedAt == null || x.UpdatedTime > x.LastSyncedAt))))
            .ToListAsync(cancellationToken);

        // One timestamp is used for every row touched in this run.
        var now = DateTimeOffset.Now;

        var result = new AdsKeywordSyncResult
        {
            Result = Result.Success,
            TotalCount = remote.Count
        };

        foreach (var dto in remote)
        {
            // Platform rows with no id cannot be matched or tracked, so they are only counted as
            // skipped.
            if (string.IsNullOrWhiteSpace(dto.ExternalId))
            {
                result.SkippedCount++;
                continue;
            }

            AdsGroup? group = null;

            // A group-level keyword must map to a local group by the group's platform id, or it is
            // skipped. Campaign-level keywords keep group null.
            if (dto.Level == AdsEntityLevel.AdGroup)
            {
                if (string.IsNullOrWhiteSpace(dto.ExternalGroupId) || !groupByExternalId.TryGetValue(dto.ExternalGroupId, out group))
                {
                    result.SkippedCount++;
                    continue;
                }
            }

            var entity = existingList.FirstOrDefault(x => x.ExternalId == dto.ExternalId);

            // A locally deleted row that is still pending removal stays deleted and is not
            // revived; the later "gone" pass or the next apply handles it.
            if (entity?.IsDeleted == true)
            {
                continue;
            }

            // A pushed row whose platform id was not returned is matched by identity in the same
            // scope, so this read fills its id instead of inserting a second row.
            entity ??= existingList.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.ExternalId) && !x.IsDeleted
                && x.SyncStatus == AdsSyncStatus.Synced && x.AdsGroupId == group?.Id
                && ToEntry(x).IdentityKey == NewEntry(dto.Level, dto.IsNegative, dto.Text, dto.MatchType).IdentityKey);

            if (entity == null)
            {
                entity = new AdsKeyword
                {
                    Id = Guid.NewGuid(),
                    AdsCampaignId = campaignId,
                    AdsAccountId = account.Id,
                    Platform = campaign.Platform,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };

                ApplyRemote(entity, dto, group, keepLocalEdit: false, now, userId, userName);

                await _keywordRepository.InsertAsync(entity);
                // The new row is added to existingList so that a later platform row with the same
                // id updates it instead of inserting a second row, and so the "gone" pass sees it.
                existingList.Add(entity);

                result.CreatedCount++;
                continue;
            }

            // OutOfSync means a local edit has not been pushed yet. ApplyRemote then keeps the
            // local text, match type, bid and status, and records both versions.
            var keepLocalEdit = entity.SyncStatus == AdsSyncStatus.OutOfSync;

            ApplyRemote(entity, dto, group, keepLocalEdit, now, userId, userName);

            await _keywordRepository.UpdateAsync(entity);
            result.UpdatedCount++;
        }

        var remoteIds = remote
            .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId))
            .Select(x => x.ExternalId)
            .ToHashSet(StringComparer.Ordinal);

        // Any local row that has an ExternalId the platform no longer returns is soft-deleted;
        // drafts without an ExternalId are never touched here. A pending removal the platform no
        // longer returns is done, and its sync time keeps later reads from loading it.
        var gone = existingList
            .Where(x => !string.IsNullOrWhiteSpace(x.ExternalId) && !remoteIds.Contains(x.ExternalId!))
            .ToList();

        foreach (var entity in gone)
        {
            // Setting LastSyncedAt to now on a pending-removal row makes its UpdatedTime no longer
            // later than its sync time, so the QueryAll filter above stops loading it.
            entity.LastSyncedAt = now;

            if (entity.IsDeleted)
            {
                await _keywordRepository.UpdateAsync(entity);
                continue;
            }

            entity.IsDeleted = true;
            entity.UpdatedTime = now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;

            await _keywordRepository.UpdateAsync(entity);
            result.RemovedCount++;
        }

        // This is logged as a success even when rows were skipped; the skip count only shows in
        // the message.
        await LogAsync(campaign, account, true, null, null, stopwatch.ElapsedMilliseconds, remote.Count, userId, userName, null);

        // An empty platform list gets its own message, because for negatives it means no query is
        // being excluded.
        result.Message = remote.Count == 0
            ? "Nền tảng không trả về từ khoá nào cho chiến dịch này. Với từ khoá phủ định, điều đó nghĩa là hiện KHÔNG có truy vấn nào bị loại trừ."
            : $"Đã đọc {result.TotalCount} từ khoá từ nền tảng: thêm {result.CreatedCount}, " +
              $"cập nhật {result.UpdatedCount}, bỏ {result.RemovedCount}.";

        if (result.SkippedCount > 0)
        {
            result.Message +=
                $" Bỏ qua {result.SkippedCount} từ khoá vì nhóm quảng cáo chứa chúng " +
                "chưa được đồng bộ về LADA — hãy đồng bộ nhóm quảng cáo rồi đọc lại, danh sách hiện tại CHƯA đủ.";
        }

        return result;
    }

    /// <summary>
    /// Fields the platform owns are always overwritten: group, level, negative flag, ids, approval,
    /// quality score, raw response and sync time. The editable fields (text, match type, bid,
    /// status) are copied only when keepLocalEdit is false.
    /// </summary>
    private static void ApplyRemote(AdsKeyword entity, AdsKeywordDto dto, AdsGroup? group, bool keepLocalEdit,
        DateTimeOffset now, int userId, string userName)
    {
        entity.AdsGroupId = group?.Id;
        entity.Level = dto.Level;
        entity.IsNegative = dto.IsNegative;
        entity.ExternalId = dto.ExternalId;
        entity.CurrencyCode = dto.CurrencyCode;
        entity.ApprovalStatus = dto.ApprovalStatus;
        entity.QualityScore = dto.QualityScore;
        entity.RawResponseJson = dto.RawResponseJson;
        entity.LastSyncedAt = now;
        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;

        // With keepLocalEdit the row keeps SyncStatus OutOfSync, and only the side-by-side detail
        // is refreshed.
        if (keepLocalEdit)
        {
            entity.OutOfSyncDetailJson = BuildOutOfSyncDetail(entity, dto);
            return;
        }

        entity.Text = dto.Text;
        entity.MatchType = dto.MatchType;
        entity.CpcBid = dto.CpcBid;
        entity.Status = dto.Status;
        entity.SyncStatus = AdsSyncStatus.Synced;
        entity.LastErrorMessage = null;
        entity.OutOfSyncDetailJson = null;
    }

    /// <summary>
    /// Serializes the platform values next to the local values so the user can compare them; the
    /// anonymous member names become the JSON keys. Returns null if serialization throws.
    /// </summary>
    private static string? BuildOutOfSyncDetail(AdsKeyword entity, AdsKeywordDto dto)
    {
        try
        {
            return JsonConvert.SerializeObject(new
            {
                Trong_nền_tảng = new
                {
                    Từ_khoá = dto.Text,
                    Loại_khớp = dto.MatchType.ToString(),
                    Giá_thầu = dto.CpcBid,
                    Trạng_thái = dto.Status.ToString()
                },
                Trong_LADA = new
                {
                    Từ_khoá = entity.Text,
                    Loại_khớp = entity.MatchType.ToString(),
                    Giá_thầu = entity.CpcBid,
                    Trạng_thái = entity.Status.ToString()
                }
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves one keyword locally and never calls the platform. Checks run in this order: model,
    /// campaign, scope, platform capability, then for edits the row's existence, negative flag and
    /// level/group, and last a validation of the whole scope with the candidate added. A new
    /// keyword becomes a PendingCreate draft, and an edit is marked out of sync.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdateAsync(AdsKeywordModel model, int userId, string userName,
        CancellationToken cancellationToken = default)
    {
        if (model == null)
        {
            return LocalFailed("Không có dữ liệu từ khoá.");
        }

        var campaign = await LoadCampaignAsync(model.AdsCampaignId, cancellationToken);

        if (campaign == null)
        {
            return LocalFailed("Không tìm thấy chiến dịch của từ khoá.");
        }

        // The level is derived only from whether a group id is present.
        var level = model.AdsGroupId.HasValue ? AdsEntityLevel.AdGroup : AdsEntityLevel.Campaign;

        var scopeError = await CheckScopeAsync(campaign, model.AdsGroupId, model.IsNegative, cancellationToken);

        if (scopeError != null)
        {
            return LocalFailed(scopeError);
        }

        var capabilities = _adapterFactory.TryGetAdapter(campaign.Platform)?.GetCapabilities();

        var capabilityError = CheckCapability(campaign, capabilities, model.IsNegative, level);

        if (capabilityError != null)
        {
            return LocalFailed(capabilityError);
        }

        AdsKeyword? entity = null;

        // Guid.Empty means "create"; any other id must point to a live row.
        if (model.Id != Guid.Empty)
        {
            entity = await _keywordRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return LocalFailed("Không tìm thấy từ khoá cần sửa (có thể đã bị xoá).");
            }

            if (entity.IsNegative != model.IsNegative)
            {
                return LocalFailed("Không đổi được từ khoá nhắm mục tiêu thành từ khoá phủ định (và ngược lại). Hãy xoá dòng này rồi thêm mới.");
            }

            // Negative flag, level and group are fixed for an existing row; changing them requires
            // a delete and a new row.
            if (entity.Level != level || entity.AdsGroupId != model.AdsGroupId)
            {
                return LocalFailed("Không chuyển được từ khoá sang nhóm / cấp khác. Hãy xoá dòng này rồi thêm ở chỗ mới.");
            }
        }

        var scope = await LoadScopeAsync(campaign.Id, model.AdsGroupId, cancellationToken);

        // The row being edited is excluded, so its old text is not reported as a duplicate of its
        // new text.
        var existing = scope.Where(x => x.Id != model.Id).Select(ToEntry).ToList();

        var text = (model.Text ?? string.Empty).Trim();

        existing.Add(new AdsKeywordEntry
        {
            LocalId = model.Id == Guid.Empty ? null : model.Id,
            ExternalId = entity?.ExternalId,
            Level = level,
            IsNegative = model.IsNegative,
            Text = text,
            MatchType = model.MatchType,
            CpcBid = model.IsNegative ? null : model.CpcBid
        });

        // The keyword limit only applies to a group scope; see MaxKeywords.
        var errors = AdsKeywordDiff.Validate(existing, MaxKeywords(capabilities, model.AdsGroupId));

        if (errors.Count > 0)
        {
            return LocalFailed(string.Join(" ", errors));
        }

        var now = DateTimeOffset.Now;

        if (entity == null)
        {
            entity = NewEntity(campaign, model.AdsGroupId, level, model.IsNegative, text, model.MatchType,
                model.CpcBid, now, userId, userName);

            await _keywordRepository.InsertAsync(entity);

            return LocalSuccess($"Đã lưu từ khoá {ToEntry(entity).Label} trong LADA. Nền tảng CHƯA biết thay đổi này — bấm \"Đẩy lên nền tảng\" để áp dụng thật.");
        }

        entity.Text = text;
        entity.MatchType = model.MatchType;
        entity.CpcBid = model.IsNegative ? null : model.CpcBid;

        // An edited row that was never pushed stays PendingCreate; a pushed row becomes OutOfSync.
        // Status is left as it was.
        MarkOutOfSync(entity, now, userId, userName);

        await _keywordRepository.UpdateAsync(entity);

        return LocalSuccess(string.IsNullOrWhiteSpace(entity.ExternalId)
            ? $"Đã cập nhật từ khoá nháp {ToEntry(entity).Label} trong LADA."
            : $"Đã cập nhật từ khoá {ToEntry(entity).Label} trong LADA. Nền tảng VẪN ĐANG dùng giá trị cũ cho tới khi bạn bấm \"Đẩy lên nền tảng\".");
    }

    /// <summary>
    /// Adds many keywords of one kind and match type to a single scope, again only locally. Blank
    /// lines and duplicates are dropped and counted first; the remaining lines are then validated
    /// together with the existing scope, and either all of them are inserted or none are.
    /// </summary>
    public async Task<BaseResult> CreateBulkAsync(AdsKeywordBulkModel model, int userId, string userName,
        CancellationToken cancellationToken = default)
    {
        if (model?.Texts == null || model.Texts.Count == 0)
        {
            return LocalFailed("Chưa có dòng từ khoá nào để thêm.");
        }

        var campaign = await LoadCampaignAsync(model.AdsCampaignId, cancellationToken);

        if (campaign == null)
        {
            return LocalFailed("Không tìm thấy chiến dịch của từ khoá.");
        }

        var level = model.AdsGroupId.HasValue ? AdsEntityLevel.AdGroup : AdsEntityLevel.Campaign;

        var scopeError = await CheckScopeAsync(campaign, model.AdsGroupId, model.IsNegative, cancellationToken);

        if (scopeError != null)
        {
            return LocalFailed(scopeError);
        }

        var capabilities = _adapterFactory.TryGetAdapter(campaign.Platform)?.GetCapabilities();

        var capabilityError = CheckCapability(campaign, capabilities, model.IsNegative, level);

        if (capabilityError != null)
        {
            return LocalFailed(capabilityError);
        }

        /*
         * Dòng trùng lặp sẽ bị AdsKeywordDiff từ chối cả lô nên phải lọc ngay lúc nhập, không thì cả
         * danh sách chỉ vì vài dòng trùng mà không thêm được gì.
         */
        var unique = new HashSet<string>(StringComparer.Ordinal);

        var texts = new List<string>();

        int blankCount = 0;
        int duplicateInBatch = 0;

        // The first pass removes duplicates inside the pasted list. For example, ["shoes", " shoes
        // ", ""] gives blankCount 1 and duplicateInBatch 1, and keeps "shoes".
        foreach (var raw in model.Texts)
        {
            var text = (raw ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                blankCount++;
                continue;
            }

            // Duplicates are judged by identity key, which is built from level, negative flag,
            // trimmed text and match type, so the same text with another match type is kept.
            var key = NewEntry(level, model.IsNegative, text, model.MatchType).IdentityKey;

            if (!unique.Add(key))
            {
                duplicateInBatch++;
                continue;
            }

            texts.Add(text);
        }

        if (texts.Count == 0)
        {
            return LocalFailed("Danh sách chỉ có dòng trắng hoặc dòng trùng nhau nên không thêm được từ khoá nào.");
        }

        var scope = await LoadScopeAsync(campaign.Id, model.AdsGroupId, cancellationToken);

        // The second pass drops lines that already exist in the scope; soft-deleted rows are not
        // part of the scope, so their text can be added again.
        var existing = scope.Select(x => ToEntry(x).IdentityKey).ToHashSet(StringComparer.Ordinal);

        var accepted = new List<string>();

        int duplicateOfExisting = 0;

        foreach (var text in texts)
        {
            var key = NewEntry(level, model.IsNegative, text, model.MatchType).IdentityKey;

            if (existing.Contains(key))
            {
                duplicateOfExisting++;
                continue;
            }

            accepted.Add(text);
        }

        if (accepted.Count == 0)
        {
            return LocalFailed($"Tất cả {texts.Count} từ khoá trong danh sách đều đã có sẵn nên không thêm gì.");
        }

        // The whole resulting scope is validated, not only the new lines, so limits such as the
        // per-group maximum count the existing rows too.
        var all = scope.Select(ToEntry).ToList();

        all.AddRange(accepted.Select(x => NewEntry(level, model.IsNegative, x, model.MatchType)));

        var errors = AdsKeywordDiff.Validate(all, MaxKeywords(capabilities, model.AdsGroupId));

        /*
         * Kiểm tra trước, huỷ cả lô nếu không hợp lệ — thà để người dùng sửa rồi dán lại cả danh sách
         * còn hơn thêm được một phần rồi im lặng bỏ phần còn lại.
         */
        if (errors.Count > 0)
        {
            return LocalFailed("Danh sách còn lỗi nên KHÔNG thêm dòng nào: " + string.Join(" ", errors));
        }

        var now = DateTimeOffset.Now;

        foreach (var text in accepted)
        {
            // Bulk rows are always created without a bid.
            await _keywordRepository.InsertAsync(NewEntity(campaign, model.AdsGroupId, level, model.IsNegative,
                text, model.MatchType, cpcBid: null, now, userId, userName));
        }

        var kind = model.IsNegative ? "từ khoá phủ định" : "từ khoá";

        var message = $"Đã thêm {accepted.Count} {kind} nháp " +
                      $"({AdsKeywordDiff.DescribeMatchType(model.MatchType).ToLowerInvariant()}) trong LADA.";

        if (blankCount > 0)
        {
            message += $" Bỏ {blankCount} dòng trắng.";
        }

        if (duplicateInBatch > 0)
        {
            message += $" Gộp {duplicateInBatch} dòng trùng nhau trong danh sách dán vào.";
        }

        if (duplicateOfExisting > 0)
        {
            message += $" Bỏ {duplicateOfExisting} dòng đã có sẵn.";
        }

        message += " Nền tảng CHƯA biết thay đổi này — bấm \"Đẩy lên nền tảng\" để áp dụng thật.";

        return LocalSuccess(message);
    }

    /// <summary>
    /// Xoá chỉ ở LADA: đánh dấu <see cref="AdsKeyword.IsDeleted"/>, CHƯA gọi nền tảng.
    /// </summary>
    public async Task<BaseResult> DeleteAsync(Guid id, int userId, string userName, CancellationToken cancellationToken = default)
    {
        var entity = await _keywordRepository.Query()
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

        if (entity == null)
        {
            return LocalFailed("Không tìm thấy từ khoá cần xoá (có thể đã bị xoá).");
        }

        // These values are captured before the row is soft-deleted, because they choose the
        // message returned below.
        var wasOnPlatform = !string.IsNullOrWhiteSpace(entity.ExternalId);
        var label = ToEntry(entity).Label;
        var isNegative = entity.IsNegative;

        var now = DateTimeOffset.Now;

        // The row is only soft-deleted and keeps its ExternalId. Apply then leaves it out of the
        // desired set, which produces a remove operation, and SyncFromPlatformAsync keeps it
        // deleted until the platform stops returning it.
        entity.IsDeleted = true;
        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;

        await _keywordRepository.UpdateAsync(entity);

        if (!wasOnPlatform)
        {
            return LocalSuccess($"Đã xoá từ khoá nháp {label}. Nền tảng chưa từng biết từ khoá này.");
        }

        return LocalSuccess(isNegative
            ? $"Đã xoá từ khoá phủ định {label} trong LADA. Nền tảng VẪN ĐANG loại trừ truy vấn này cho tới khi bạn bấm \"Đẩy lên nền tảng\" — lúc đó các truy vấn liên quan mới bắt đầu tiêu tiền trở lại."
            : $"Đã xoá từ khoá {label} trong LADA. Nền tảng VẪN CÒN từ khoá này cho tới khi bạn bấm \"Đẩy lên nền tảng\".");
    }

    /// <summary>
    /// A preview runs the same path with validateOnly, so the platform checks the batch without
    /// writing anything.
    /// </summary>
    public Task<AdsKeywordApplyResult> PreviewApplyAsync(Guid campaignId, Guid? groupId, int userId, string userName,
        CancellationToken cancellationToken = default)
        => ApplyCoreAsync(campaignId, groupId, userId, userName, validateOnly: true, cancellationToken);

    public Task<AdsKeywordApplyResult> ApplyToPlatformAsync(Guid campaignId, Guid? groupId, int userId, string userName,
        CancellationToken cancellationToken = default)
        => ApplyCoreAsync(campaignId, groupId, userId, userName, validateOnly: false, cancellationToken);

    /// <summary>
    /// Checks preconditions, reads the platform's current keywords for the scope, and diffs them
    /// against the live local rows. It stops on validation errors or when nothing changed, and
    /// otherwise sends every operation in one request. After a real success it marks created and
    /// updated rows synced and re-reads the campaign; a preview writes nothing locally. Every
    /// failure path returns ApplyFailed or a result with Result.Fail, and any log entry it writes
    /// carries the apply action.
    /// </summary>
    private async Task<AdsKeywordApplyResult> ApplyCoreAsync(Guid campaignId, Guid? groupId, int userId, string userName,
        bool validateOnly, CancellationToken cancellationToken)
    {
        var campaign = await LoadCampaignAsync(campaignId, cancellationToken);

        if (campaign == null)
        {
            return ApplyFailed("Không tìm thấy chiến dịch cần đẩy từ khoá.", validateOnly);
        }

        var account = campaign.AdsAccount;

        if (account?.AdsConnection == null)
        {
            return ApplyFailed("Chiến dịch chưa gắn với tài khoản quảng cáo có kết nối nên không đẩy được từ khoá.", validateOnly);
        }

        if (string.IsNullOrWhiteSpace(campaign.ExternalId))
        {
            return ApplyFailed($"Chiến dịch \"{campaign.Name}\" chưa có trên nền tảng. Hãy đẩy chiến dịch lên trước rồi mới đẩy từ khoá.",
                validateOnly);
        }

        AdsGroup? group = null;

        if (groupId.HasValue)
        {
            group = await _groupRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == groupId.Value && !x.IsDeleted, cancellationToken);

            if (group == null)
            {
                return ApplyFailed("Không tìm thấy nhóm quảng cáo cần đẩy từ khoá.", validateOnly);
            }

            // The group must belong to the campaign, so a request cannot push keywords into
            // another campaign's group.
            if (group.AdsCampaignId != campaign.Id)
            {
                return ApplyFailed("Nhóm quảng cáo không thuộc chiến dịch đã chọn.", validateOnly);
            }

            if (string.IsNullOrWhiteSpace(group.ExternalId))
            {
                return ApplyFailed($"Nhóm \"{group.Name}\" chưa có trên nền tảng. Hãy đẩy nhóm lên trước rồi mới đẩy từ khoá.", validateOnly);
            }
        }

        // This label only names the scope in user messages.
        var scopeStr = group != null
            ? $"nhóm \"{group.Name}\""
            : $"từ khoá phủ định cấp chiến dịch của \"{campaign.Name}\"";

        var adapter = _adapterFactory.TryGetAdapter(campaign.Platform);

        if (adapter == null)
        {
            return ApplyFailed($"Chưa có bộ kết nối cho nền tảng {EnumHelper.GetDescription(campaign.Platform)} nên không đẩy được từ khoá.",
                validateOnly);
        }

        var capabilities = adapter.GetCapabilities();

        if (!capabilities.CanEditKeywords)
        {
            return ApplyFailed($"{capabilities.DisplayName} không cho sửa từ khoá qua API nên không đẩy lên được.", validateOnly);
        }

        //Nền tảng không có từ khoá phủ định cấp chiến dịch thì không đẩy được ở phạm vi chiến dịch.
        if (group == null && !capabilities.SupportsCampaignLevelNegativeKeywords)
        {
            return ApplyFailed($"{capabilities.DisplayName} không có từ khoá phủ định ở cấp chiến dịch. Hãy đặt ở từng nhóm quảng cáo.", validateOnly);
        }

        /*
         * Nền tảng không hỗ trợ dry-run thì lần xem trước sẽ thành lần ghi thật, nên phải chặn ở đây.
         */
        if (validateOnly && !capabilities.SupportsValidateOnly)
        {
            return ApplyFailed($"{capabilities.DisplayName} không hỗ trợ kiểm tra trước khi ghi (dry-run) nên không xem trước được trên nền tảng.",
                validateOnly);
        }

        if (account.IsManager)
        {
            return ApplyFailed($"\"{account.Name}\" là tài khoản quản lý (MCC) nên không chứa từ khoá. Hãy chọn một tài khoản quảng cáo nằm dưới nó.",
                validateOnly);
        }

        // These two values identify the scope in the log entries; a campaign scope logs the
        // campaign id.
        var entityLevel = group != null ? AdsEntityLevel.AdGroup : AdsEntityLevel.Campaign;

        var entityId = group?.Id ?? campaign.Id;

        var action = validateOnly ? PreviewAction : ApplyAction;

        /*
         * Luôn đọc phạm vi hiện tại trên nền tảng rồi dựng CHÊNH LỆCH so với LADA.
         *
         * Từ khoá đã xoá trong LADA thì LADA không còn biết mã nền tảng của nó; chỉ nền tảng cho biết
         * "hiện tại đang là gì" để dựng được lệnh xoá. Không đọc trước thì phía hiện tại sẽ là tập rỗng
         * và phép so sánh sẽ coi mọi dòng là từ khoá mới.
         */
        var stopwatch = Stopwatch.StartNew();

        List<AdsKeywordDto> remoteDtos;

        try
        {
            // A group scope asks the platform only for that group's keywords; a campaign scope
            // passes a null group id.
            remoteDtos = await adapter.FetchKeywordsAsync(account.AdsConnection, account.ExternalId, campaign.ExternalId,
                group?.ExternalId, cancellationToken);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var platformCode = ex.Data["PlatformErrorCode"] as string;

            // The fetch failure is logged as a platform-to-local read but under the apply or
            // preview action. No local rows are marked with the error on this path.
            await LogAsync(campaign, account, false, ex.Message, string.IsNullOrWhiteSpace(platformCode) ? null : platformCode,
                stopwatch.ElapsedMilliseconds, 0, userId, userName, null, AdsSyncDirection.PlatformToLada, action,
                KeywordEndpoint, null, entityLevel, entityId);

            _logger.LogError(ex, "Đọc từ khoá nền tảng trước khi đẩy thất bại. CampaignId={CampaignId} GroupId={GroupId}",
                campaignId, groupId);

            return ApplyFailed($"Không đọc được từ khoá hiện tại từ nền tảng nên chưa thể so sánh: {ex.Message}", validateOnly);
        }

        stopwatch.Stop();

        /*
         * Tách theo phạm vi:
         *   - Cấp nhóm         : chỉ những từ thuộc đúng nhóm này (cả tích cực và phủ định cấp nhóm).
         *   - Cấp chiến dịch (group == null): CHỈ từ khoá phủ định cấp chiến dịch.
         */
        var remoteEntries = (group != null
                ? remoteDtos.Where(x => x.Level == AdsEntityLevel.AdGroup
                                        && string.Equals(x.ExternalGroupId, group.ExternalId, StringComparison.Ordinal))
                : remoteDtos.Where(x => x.Level == AdsEntityLevel.Campaign))
            .Select(x => new AdsKeywordEntry
            {
                ExternalId = x.ExternalId,
                Level = x.Level,
                IsNegative = x.IsNegative,
                Text = x.Text,
                MatchType = x.MatchType,
                CpcBid = x.CpcBid
            })
            .ToList();

        var scope = await LoadScopeAsync(campaign.Id, groupId, cancellationToken);

        // LoadScopeAsync excludes soft-deleted rows, so a deleted keyword that still exists
        // remotely becomes a remove operation in the diff.
        var desired = scope.Select(ToEntry).ToList();

        var diff = AdsKeywordDiff.Build(desired, remoteEntries, MaxKeywords(capabilities, groupId));

        var result = new AdsKeywordApplyResult
        {
            IsPreview = validateOnly,
            HasChanges = diff.HasChanges,
            Summary = diff.Summary,
            Operations = diff.Descriptions,
            ValidationErrors = diff.Errors,
            NegativeRemoveCount = diff.NegativeRemoveCount,
            ScopeStr = scopeStr
        };

        // Invalid local data stops the run before any platform call. The operations and errors are
        // still returned so the user can see them.
        if (!diff.IsValid)
        {
            result.Result = Result.Fail;
            result.Message = "Từ khoá trong LADA còn lỗi nên chưa gửi gì lên nền tảng. Hãy sửa các lỗi bên dưới.";
            return result;
        }

        // With no changes, the result counts as accepted and no mutate call or log entry is made.
        if (!diff.HasChanges)
        {
            result.Result = Result.Success;
            result.PlatformAccepted = true;
            result.Message = diff.Summary;
            result.Items = await LoadScopeItemsAsync(campaign.Id, groupId, cancellationToken);
            return result;
        }

        var request = new AdsKeywordApplyRequest
        {
            ExternalAccountId = account.ExternalId,
            ExternalCampaignId = campaign.ExternalId,
            ExternalGroupId = group?.ExternalId,
            Operations = diff.AllOperations
        };

        var requestJson = BuildRequestLog(request, diff, validateOnly);

        // Restart sets the timer back to zero, so the mutate log entry records only the write
        // call's duration.
        stopwatch.Restart();

        AdsMutateResult mutate;

        try
        {
            mutate = await adapter.ApplyKeywordsAsync(account.AdsConnection, request, validateOnly, cancellationToken);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var platformCode = ex.Data["PlatformErrorCode"] as string;

            await LogAsync(campaign, account, false, ex.Message, string.IsNullOrWhiteSpace(platformCode) ? null : platformCode,
                stopwatch.ElapsedMilliseconds, diff.OperationCount, userId, userName, null, AdsSyncDirection.LadaToPlatform,
                action, MutateEndpoint, requestJson, entityLevel, entityId);

            _logger.LogError(ex, "Đẩy từ khoá lên nền tảng thất bại. CampaignId={CampaignId} GroupId={GroupId} ValidateOnly={ValidateOnly}",
                campaignId, groupId, validateOnly);

            // Only a real write marks the scope rows with the error; a failed preview leaves the
            // rows untouched.
            if (!validateOnly)
            {
                await MarkErrorAsync(scope, ex.Message, userId, userName, cancellationToken);
            }

            result.Result = Result.Fail;
            result.PlatformErrorCode = string.IsNullOrWhiteSpace(platformCode) ? null : platformCode;
            result.Message = validateOnly
                ? $"Nền tảng không kiểm tra được lô thay đổi này: {ex.Message}"
                : $"Đẩy từ khoá lên nền tảng thất bại: {ex.Message}";

            return result;
        }

        stopwatch.Stop();

        // The platform's raw response is logged whether or not it accepted the batch.
        await LogAsync(campaign, account, mutate.Success, mutate.Success ? null : mutate.Message, mutate.PlatformErrorCode,
            stopwatch.ElapsedMilliseconds, diff.OperationCount, userId, userName, mutate.RawResponseJson,
            AdsSyncDirection.LadaToPlatform, action, MutateEndpoint, requestJson, entityLevel, entityId);

        result.PlatformAccepted = mutate.Success;
        result.PlatformErrorCode = mutate.PlatformErrorCode;

        if (!mutate.Success)
        {
            if (!validateOnly)
            {
                await MarkErrorAsync(scope, mutate.Message, userId, userName, cancellationToken);
            }

            result.Result = Result.Fail;
            result.Message = mutate.Message;
            return result;
        }

        if (validateOnly)
        {
            result.Result = Result.Success;
            result.Message = $"Nền tảng đã kiểm tra và chấp nhận lô thay đổi cho {scopeStr}. {diff.Summary} Chưa có gì được ghi lên nền tảng.";
            result.Items = await LoadScopeItemsAsync(campaign.Id, groupId, cancellationToken);
            return result;
        }

        var now = DateTimeOffset.Now;

        // Creates are matched back to local rows by LocalId; operations without a local row are
        // skipped. The platform id is looked up by identity key, and a row is still marked Synced
        // with a blank id when none is returned; the re-read below fills that id in through the
        // identity match in SyncFromPlatformAsync.
        foreach (var op in diff.Creates)
        {
            if (op.LocalId == null)
            {
                continue;
            }

            var entity = scope.FirstOrDefault(x => x.Id == op.LocalId.Value);

            if (entity == null)
            {
                continue;
            }

            if (mutate.ExternalKeywordIds.TryGetValue(op.IdentityKey, out var externalId) && !string.IsNullOrWhiteSpace(externalId))
            {
                entity.ExternalId = externalId;
            }

            MarkSynced(entity, now, userId, userName);

            await _keywordRepository.UpdateAsync(entity);
        }

        // Updates only need their sync status reset. Removes need no local change here, because
        // those rows are already soft-deleted and the re-read finishes them.
        foreach (var op in diff.Updates)
        {
            if (op.LocalId == null)
            {
                continue;
            }

            var entity = scope.FirstOrDefault(x => x.Id == op.LocalId.Value);

            if (entity == null)
            {
                continue;
            }

            MarkSynced(entity, now, userId, userName);

            await _keywordRepository.UpdateAsync(entity);
        }

        // The re-read covers the whole campaign, not only this scope. If it fails, the apply still
        // reports success, and the message says the result is unconfirmed.
        var sync = await SyncFromPlatformAsync(campaignId, userId, userName, cancellationToken);

        result.Result = Result.Success;
        result.Message = $"{mutate.Message} " + (sync.Result == Result.Success
            ? $"Đã đọc lại từ khoá từ nền tảng để xác nhận: {sync.Message}"
            : $"Nhưng đọc lại từ khoá từ nền tảng chưa được nên chưa xác nhận được kết quả: {sync.Message}");

        // Items are reloaded after the re-read, so they show the ids and statuses it wrote.
        result.Items = await LoadScopeItemsAsync(campaign.Id, groupId, cancellationToken);

        return result;
    }

    /// <summary>
    /// Loads a live campaign with its account and the account's connection, which the sync and
    /// apply paths need for the platform calls.
    /// </summary>
    private Task<AdsCampaign?> LoadCampaignAsync(Guid campaignId, CancellationToken cancellationToken)
    {
        return _campaignRepository.Query()
            .Include(x => x.AdsAccount)
                .ThenInclude(a => a.AdsConnection)
            .FirstOrDefaultAsync(x => x.Id == campaignId && !x.IsDeleted, cancellationToken);
    }

    /// <summary>Lấy đúng phạm vi đang xét: nhóm thì lấy cả từ tích cực và phủ định của nhóm; chiến dịch thì chỉ lấy phủ định cấp chiến dịch.</summary>
    private Task<List<AdsKeyword>> LoadScopeAsync(Guid campaignId, Guid? groupId, CancellationToken cancellationToken)
    {
        return groupId.HasValue
            ? _keywordRepository.Query()
                .Where(x => x.AdsGroupId == groupId.Value && !x.IsDeleted)
                .ToListAsync(cancellationToken)
            : _keywordRepository.Query()
                .Where(x => x.AdsCampaignId == campaignId && x.AdsGroupId == null && !x.IsDeleted)
                .ToListAsync(cancellationToken);
    }

    private async Task<List<AdsKeywordItem>> LoadScopeItemsAsync(Guid campaignId, Guid? groupId, CancellationToken cancellationToken)
    {
        // Uses the same scope filters as LoadScopeAsync, with AdsGroup included for the items. It
        // sorts like BuildView, keywords first and then by text.
        var entities = groupId.HasValue
            ? await _keywordRepository.Query()
                .Include(x => x.AdsGroup)
                .Where(x => x.AdsGroupId == groupId.Value && !x.IsDeleted)
                .ToListAsync(cancellationToken)
            : await _keywordRepository.Query()
                .Include(x => x.AdsGroup)
                .Where(x => x.AdsCampaignId == campaignId && x.AdsGroupId == null && !x.IsDeleted)
                .ToListAsync(cancellationToken);

        return entities
            .OrderBy(x => x.IsNegative)
            .ThenBy(x => x.Text, StringComparer.CurrentCulture)
            .Select(x => x.ToItem())
            .ToList();
    }

    /// <summary>
    /// Một nhóm quảng cáo phải thuộc CHÍNH XÁC chiến dịch đã chọn — không kiểm tra thì có thể
    /// thêm từ khoá vào nhóm của chiến dịch khác.
    /// </summary>
    private async Task<string?> CheckScopeAsync(AdsCampaign campaign, Guid? groupId, bool isNegative,
        CancellationToken cancellationToken)
    {
        // Without a group only negatives are allowed; this is the campaign-level scope.
        if (!groupId.HasValue)
        {
            return isNegative
                ? null
                : "Từ khoá nhắm mục tiêu phải thuộc một nhóm quảng cáo. Chỉ từ khoá phủ định mới đặt được ở cấp chiến dịch.";
        }

        var group = await _groupRepository.Query()
            .FirstOrDefaultAsync(x => x.Id == groupId.Value && !x.IsDeleted, cancellationToken);

        if (group == null)
        {
            return "Không tìm thấy nhóm quảng cáo của từ khoá (có thể đã bị xoá).";
        }

        if (group.AdsCampaignId != campaign.Id)
        {
            return "Nhóm quảng cáo không thuộc chiến dịch đã chọn.";
        }

        return null;
    }

    /// <summary>
    /// Returns the first problem found, checking in this order: no adapter, unsupported targeting,
    /// unsupported negatives, unsupported campaign-level negatives. Returns null when the keyword
    /// can be managed.
    /// </summary>
    private static string? CheckCapability(AdsCampaign campaign, AdsPlatformCapabilities? capabilities,
        bool isNegative, AdsEntityLevel level)
    {
        if (capabilities == null)
        {
            return $"Chưa có bộ kết nối cho nền tảng {EnumHelper.GetDescription(campaign.Platform)} nên chưa quản lý được từ khoá ở đây.";
        }

        if (!isNegative && !capabilities.SupportsKeywordTargeting)
        {
            return $"{capabilities.DisplayName} không có khái niệm từ khoá nhắm mục tiêu.";
        }

        if (isNegative && !capabilities.SupportsNegativeKeywords)
        {
            return $"{capabilities.DisplayName} không có khái niệm từ khoá phủ định.";
        }

        if (isNegative && level == AdsEntityLevel.Campaign && !capabilities.SupportsCampaignLevelNegativeKeywords)
        {
            return $"{capabilities.DisplayName} không có từ khoá phủ định ở cấp chiến dịch. Hãy đặt ở từng nhóm quảng cáo.";
        }

        return null;
    }

    private static int MaxKeywords(AdsPlatformCapabilities? capabilities, Guid? groupId)
    {
        // A limit is passed only for a group scope; a campaign scope, or unknown capabilities,
        // give 0.
        return groupId.HasValue ? capabilities?.CreativeLimits?.MaxKeywordsPerGroup ?? 0 : 0;
    }

    /// <summary>
    /// LocalId is carried over so the diff's operations can be tied back to the local rows after
    /// apply.
    /// </summary>
    private static AdsKeywordEntry ToEntry(AdsKeyword entity) => new()
    {
        LocalId = entity.Id,
        ExternalId = entity.ExternalId,
        Level = entity.Level,
        IsNegative = entity.IsNegative,
        Text = entity.Text,
        MatchType = entity.MatchType,
        CpcBid = entity.CpcBid
    };

    /// <summary>
    /// Builds an entry with no local or platform id. It is used for identity keys and for bulk
    /// candidates, and drops the bid for negatives.
    /// </summary>
    private static AdsKeywordEntry NewEntry(AdsEntityLevel level, bool isNegative, string text,
        AdsKeywordMatchType matchType, decimal? cpcBid = null) => new()
    {
        Level = level,
        IsNegative = isNegative,
        Text = text,
        MatchType = matchType,
        CpcBid = isNegative ? null : cpcBid
    };

    /// <summary>
    /// Every new local keyword starts as a Draft with PendingCreate and no ExternalId; the created
    /// and updated fields both take the same timestamp.
    /// </summary>
    private static AdsKeyword NewEntity(AdsCampaign campaign, Guid? groupId, AdsEntityLevel level, bool isNegative,
        string text, AdsKeywordMatchType matchType, decimal? cpcBid, DateTimeOffset now, int userId, string userName)
    {
        var entity = new AdsKeyword
        {
            Id = Guid.NewGuid(),
            AdsCampaignId = campaign.Id,
            AdsGroupId = groupId,
            AdsAccountId = campaign.AdsAccountId,
            Platform = campaign.Platform,
            Level = level,
            IsNegative = isNegative,
            Text = text,
            MatchType = matchType,
            CpcBid = isNegative ? null : cpcBid,
            CurrencyCode = campaign.AdsAccount?.CurrencyCode,
            ExternalId = null,
            Status = AdsEntityStatus.Draft,
            SyncStatus = AdsSyncStatus.PendingCreate,
            CreatedTime = now,
            CreatedBy = userId,
            CreatedByUserName = userName,
            UpdatedTime = now,
            UpdatedBy = userId,
            UpdatedByUserName = userName
        };

        return entity;
    }

    private static void MarkOutOfSync(AdsKeyword entity, DateTimeOffset now, int userId, string userName)
    {
        // A row that was never pushed stays PendingCreate, because the platform has nothing to
        // bring out of sync. Clearing the error here means an edit hides the previous push error.
        entity.SyncStatus = string.IsNullOrWhiteSpace(entity.ExternalId)
            ? AdsSyncStatus.PendingCreate
            : AdsSyncStatus.OutOfSync;

        entity.LastErrorMessage = null;
        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
    }

    private static void MarkSynced(AdsKeyword entity, DateTimeOffset now, int userId, string userName)
    {
        // Status is forced to Active, so a draft becomes active once its push succeeds.
        entity.Status = AdsEntityStatus.Active;
        entity.SyncStatus = AdsSyncStatus.Synced;
        entity.LastSyncedAt = now;
        entity.LastErrorMessage = null;
        entity.OutOfSyncDetailJson = null;
        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
    }

    /// <summary>
    /// Records the error message and audit fields on each row, one update at a time, without
    /// changing SyncStatus. An empty list does nothing.
    /// </summary>
    private async Task MarkErrorAsync(List<AdsKeyword> entities, string error, int userId, string userName,
        CancellationToken cancellationToken)
    {
        if (entities.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.Now;

        foreach (var entity in entities)
        {
            entity.LastErrorMessage = error;
            entity.UpdatedTime = now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;

            await _keywordRepository.UpdateAsync(entity);
        }
    }

    /// <summary>
    /// Builds the JSON request log from the diff operations. If serialization throws, it returns a
    /// minimal JSON instead; for example, a preview with 3 operations gives
    /// {"ValidateOnly":true,"OperationCount":3}.
    /// </summary>
    private static string BuildRequestLog(AdsKeywordApplyRequest request, AdsKeywordDiffResult diff, bool validateOnly)
    {
        try
        {
            return JsonConvert.SerializeObject(new
            {
                ValidateOnly = validateOnly,
                request.ExternalAccountId,
                request.ExternalCampaignId,
                request.ExternalGroupId,
                diff.Summary,
                diff.Descriptions,
                Operations = diff.AllOperations.Select(x => new
                {
                    x.KindStr,
                    x.ExternalId,
                    x.Keyword.Text,
                    MatchType = x.Keyword.MatchType.ToString(),
                    x.Keyword.IsNegative,
                    x.CpcBid,
                    x.PreviousCpcBid
                })
            });
        }
        catch
        {
            // The doubled braces in these interpolated strings produce literal { and } in the
            // output.
            return $"{{\"ValidateOnly\":{validateOnly.ToString().ToLowerInvariant()}," +
                   $"\"OperationCount\":{diff.OperationCount}}}";
        }
    }

    /// <summary>
    /// The defaults describe a read from the platform; the apply paths override direction, action,
    /// endpoint, request JSON and entity. EntityId falls back to the campaign id.
    /// </summary>
    private Task LogAsync(AdsCampaign campaign, AdsAccount account, bool success, string? error, string? platformErrorCode,
        long durationMs, int recordCount, int userId, string userName, string? responseJson,
        AdsSyncDirection direction = AdsSyncDirection.PlatformToLada, string action = SyncAction,
        string endpoint = KeywordEndpoint, string? requestJson = null, AdsEntityLevel entityLevel = AdsEntityLevel.Campaign,
        Guid? entityId = null)
    {
        return _syncLogService.WriteAsync(new AdsSyncLogEntry
        {
            AdsConnectionId = account.AdsConnectionId,
            AdsAccountId = account.Id,
            Platform = campaign.Platform,
            Direction = direction,
            EntityLevel = entityLevel,
            EntityId = entityId ?? campaign.Id,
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
        });
    }

    /// <summary>
    /// These helpers give every early return the same result shape; only the message differs.
    /// </summary>
    private static AdsKeywordSyncResult SyncFailed(string message)
    {
        return new AdsKeywordSyncResult
        {
            Result = Result.Fail,
            Message = message
        };
    }

    private static BaseResult LocalFailed(string message)
    {
        return new BaseResult
        {
            Result = Result.Fail,
            Message = message
        };
    }

    private static BaseResult LocalSuccess(string message)
    {
        return new BaseResult
        {
            Result = Result.Success,
            Message = message
        };
    }

    /// <summary>
    /// IsPreview is set even on failure, so the caller can tell a failed preview from a failed
    /// write.
    /// </summary>
    private static AdsKeywordApplyResult ApplyFailed(string message, bool isPreview)
    {
        return new AdsKeywordApplyResult
        {
            Result = Result.Fail,
            Message = message,
            IsPreview = isPreview
        };
    }
}
