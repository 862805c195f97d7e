/*
 * Builds the list of advertising issues from synced connection, account, campaign and
 * account-level metric data, and records user dismissals of single issues. Listing loads a data
 * snapshot, passes it to AdsIssueClassifier for candidates, hides each candidate whose active
 * dismissal stores the same fingerprint, and groups the rest by issue type. Dismissing runs the
 * classifier again on a narrower snapshot, so only items it reports now can be dismissed, then
 * inserts new dismissal rows or renews existing ones. Undismissing sets active rows to expire now
 * instead of deleting them, so a row is active only while its ExpiresAt is later than the current
 * time.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// Việc cần xử lý của nhóm &quot;Quảng cáo&quot; — xây dựng lại từ dữ liệu đã sync, lưu lại
/// mọi mục bỏ qua (xem <see cref="AdsIssueDismissal"/>). Logic phân loại tách ở
/// <see cref="AdsIssueClassifier"/> để test được mà không cần DB.
/// </summary>
public class AdsIssueService : IAdsIssueService
{
    /// <summary>Một lần chỉ bỏ qua/hiện lại tối đa ngần này mục.</summary>
    public const int MaxIdsPerRequest = 500;

    /// <summary>Thời hạn bỏ qua mặc định, tính bằng ngày.</summary>
    public const int DefaultDismissDays = 30;

    /// <summary>Một năm (365) — chặn bỏ qua &quot;vĩnh viễn&quot;.</summary>
    public const int MaxDismissDays = 365;

    /// <summary>
    /// Reasons longer than this are cut to this length, not rejected.
    /// </summary>
    private const int MaxReasonLength = 500;

    private readonly IRepository<AdsConnection> _connectionRepository;
    private readonly IRepository<AdsAccount> _accountRepository;
    private readonly IRepository<AdsCampaign> _campaignRepository;
    private readonly IRepository<AdsMetricDaily> _metricRepository;
    private readonly IRepository<AdsIssueDismissal> _dismissalRepository;
    private readonly ILogger<AdsIssueService> _logger;
    private readonly TimeProvider _time;

    public AdsIssueService(
        IRepository<AdsConnection> connectionRepository,
        IRepository<AdsAccount> accountRepository,
        IRepository<AdsCampaign> campaignRepository,
        IRepository<AdsMetricDaily> metricRepository,
        IRepository<AdsIssueDismissal> dismissalRepository,
        ILogger<AdsIssueService> logger,
        TimeProvider? timeProvider = null)
    {
        _connectionRepository = connectionRepository;
        _accountRepository = accountRepository;
        _campaignRepository = campaignRepository;
        _metricRepository = metricRepository;
        _dismissalRepository = dismissalRepository;
        _logger = logger;
        // Every "now" in this class comes from _time, so a fixed provider passed here makes expiry
        // comparisons repeatable.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<List<AdsIssueGroupItem>> ListAsync(
        AdsPlatform? platform, int? adsAccountId, CancellationToken cancellationToken = default)
    {
        // One timestamp is used for both the snapshot and the dismissal lookup, so both see the
        // same instant.
        var now = _time.GetLocalNow();
        var source = await LoadSourceAsync(platform, adsAccountId, now, cancellationToken);
        var candidates = AdsIssueClassifier.Classify(source);
        // Only rows whose ExpiresAt is later than now are returned, so a row that UndismissAsync
        // set to expire at an earlier instant is already inactive here.
        var dismissed = await LoadActiveDismissalsAsync(now, cancellationToken);

        return candidates
            .GroupBy(c => c.Type)
            .Select(g =>
            {
                var visible = new List<AdsIssueCandidate>();
                var dismissedCount = 0;
                // Dismissals are looked up by the full (type, entity type, entity id) key, so
                // dismissing an item under one issue type does not hide it under another.
                foreach (var candidate in g)
                {
                    // Chỉ ẩn khi CÙNG mục (khoá tự nhiên) và CÙNG việc (vân tay) — mục đã
                    // đổi vân tay kể từ lúc bỏ qua phải hiện lại.
                    var suppressed = dismissed.TryGetValue(KeyOf(candidate), out var fingerprint)
                        && string.Equals(fingerprint, candidate.Fingerprint, StringComparison.Ordinal);

                    // Example: a stored fingerprint "F1" against a current candidate fingerprint
                    // "F2" leaves the candidate visible and uncounted.
                    if (suppressed) dismissedCount++;
                    else visible.Add(candidate);
                }

                // Groups exist only for types that produced candidates; a type whose candidates
                // are all dismissed still yields a group, with an empty visible list and a
                // non-zero count.
                return AdsIssueClassifier.BuildGroup(g.Key, visible, dismissedCount);
            })
            .OrderBy(AdsIssueClassifier.SortKey)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<AdsIssueDismissResult> DismissAsync(
        AdsIssueDismissModel model, int userId, string userName, CancellationToken cancellationToken = default)
    {
        if (model is null) return Failed("Thiếu dữ liệu.");
        // IsDefined rejects integer values that were cast to the enum but match none of its
        // declared members.
        if (!Enum.IsDefined(model.Type)) return Failed("Loại việc không hợp lệ.");

        var ids = NormalizeIds(model.EntityIds);
        // Unlike UndismissAsync, an empty selection is an error here.
        if (ids.Count == 0) return Failed("Chưa chọn mục nào để bỏ qua.");
        if (ids.Count > MaxIdsPerRequest)
            return Failed($"Tối đa {MaxIdsPerRequest} mục mỗi lần bỏ qua; đang gửi {ids.Count}.");

        // A missing Days becomes 30; 0 or 366 fails, while 1 and 365 pass.
        var days = model.Days ?? DefaultDismissDays;
        if (days is < 1 or > MaxDismissDays)
            return Failed($"Thời hạn bỏ qua phải từ 1 đến {MaxDismissDays} ngày.");

        var now = _time.GetLocalNow();
        // The entity type picks which snapshot is loaded below and is part of the stored dismissal
        // key.
        var entityType = AdsIssueClassifier.EntityTypeOf(model.Type);

        // Chỉ chấp nhận đúng những mục HỆ THỐNG ĐANG thực sự báo lỗi: không cho người dùng
        // viết bừa mã bản ghi bất kỳ vào bảng, và lấy luôn vân tay hiện tại để so khớp sau này.
        var source = await LoadSourceForDismissAsync(entityType, ids, now, cancellationToken);
        // If the classifier yields several candidates of this type for one entity id, only the
        // first is kept, and its fingerprint is the one stored.
        var candidates = AdsIssueClassifier.Classify(source)
            .Where(c => c.Type == model.Type)
            .GroupBy(c => c.EntityId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // The check is all-or-nothing: one unreported id fails the whole request before any row is
        // written.
        var unknown = ids.Where(id => !candidates.ContainsKey(id)).ToList();
        if (unknown.Count > 0)
        {
            return Failed($"{unknown.Count} mục không tồn tại hoặc không còn thuộc loại " +
                          $"\"{model.Type.GetDescription()}\": {Preview(unknown)}");
        }

        // Rows are matched whatever their expiry, so dismissing an already expired item again
        // renews its row instead of adding a new one.
        var existing = await _dismissalRepository.Query()
            .Where(x => x.IssueType == model.Type && x.EntityType == entityType && ids.Contains(x.EntityId))
            .ToListAsync(cancellationToken);
        // When one entity has several rows, only the one with the latest DismissedAt is renewed.
        var existingByEntity = existing.GroupBy(x => x.EntityId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.DismissedAt).First(), StringComparer.Ordinal);

        var expiresAt = now.AddDays(days);
        var reason = string.IsNullOrWhiteSpace(model.Reason) ? null : model.Reason.Trim();
        // A whitespace-only reason is stored as null; a 600-character reason keeps its first 500
        // characters.
        if (reason is not null && reason.Length > MaxReasonLength) reason = reason[..MaxReasonLength];

        var toInsert = new List<AdsIssueDismissal>();
        var toUpdate = new List<AdsIssueDismissal>();

        foreach (var id in ids)
        {
            // Every id is present as a key here, because the unknown check above returns early
            // otherwise.
            var candidate = candidates[id];
            if (existingByEntity.TryGetValue(id, out var row))
            {
                ApplyDismiss(row, candidate.Fingerprint, expiresAt, reason, now, userId, userName);
                toUpdate.Add(row);
            }
            else
            {
                // Creation fields are set only on new rows, so a renewed row keeps its original
                // creator and creation time.
                row = new AdsIssueDismissal
                {
                    IssueType = model.Type,
                    EntityType = entityType,
                    EntityId = id,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
                ApplyDismiss(row, candidate.Fingerprint, expiresAt, reason, now, userId, userName);
                toInsert.Add(row);
            }
        }

        // Inserts and updates are issued as two separate repository calls.
        if (toInsert.Count > 0) await _dismissalRepository.InsertAsync(toInsert);
        if (toUpdate.Count > 0) await _dismissalRepository.UpdateAsync(toUpdate);

        _logger.LogInformation("{UserName} bỏ qua {Count} mục loại {IssueType} trong {Days} ngày (mới {Inserted}, gia hạn {Updated})",
            userName, ids.Count, model.Type, days, toInsert.Count, toUpdate.Count);

        // AffectedCount is the number of requested ids, covering both new and renewed rows.
        return new AdsIssueDismissResult
        {
            Result = Lada.Framework.DTO.Result.Success,
            AffectedCount = ids.Count,
            Message = $"Đã bỏ qua {ids.Count} mục trong {days} ngày."
        };
    }

    /// <inheritdoc />
    public async Task<AdsIssueDismissResult> UndismissAsync(
        AdsIssueUndismissModel model, int userId, string userName, CancellationToken cancellationToken = default)
    {
        if (model is null) return Failed("Thiếu dữ liệu.");
        if (!Enum.IsDefined(model.Type)) return Failed("Loại việc không hợp lệ.");

        // An empty selection is allowed here and, by skipping the id filter below, targets every
        // active dismissal of this type.
        var ids = NormalizeIds(model.EntityIds);
        if (ids.Count > MaxIdsPerRequest)
            return Failed($"Tối đa {MaxIdsPerRequest} mục mỗi lần; đang gửi {ids.Count}.");

        var now = _time.GetLocalNow();
        var entityType = AdsIssueClassifier.EntityTypeOf(model.Type);

        var query = _dismissalRepository.Query()
            .Where(x => x.IssueType == model.Type && x.EntityType == entityType && x.ExpiresAt > now);
        // Without this filter the query covers all active dismissals of the type.
        if (ids.Count > 0) query = query.Where(x => ids.Contains(x.EntityId));

        var rows = await query.ToListAsync(cancellationToken);

        // Báo cả những mục không còn đang bị bỏ qua — thường là do vừa hết hạn — để giao
        // diện không âm thầm coi là thành công trong khi không có gì đổi.
        if (ids.Count > 0)
        {
            // Only rows still active are loaded, so an id whose dismissal has just expired counts
            // as missing.
            var found = rows.Select(x => x.EntityId).ToHashSet(StringComparer.Ordinal);
            var missing = ids.Where(id => !found.Contains(id)).ToList();
            if (missing.Count > 0) return Failed($"{missing.Count} mục không đang bị bỏ qua: {Preview(missing)}");
        }

        // This is reached when the whole type was requested but nothing of it is active.
        if (rows.Count == 0) return Failed("Không có mục nào đang bị bỏ qua ở loại này.");

        // Hiện lại = đặt hạn về hiện tại (giữ lại bản ghi để biết đã từng bỏ qua), thay vì xoá.
        foreach (var row in rows)
        {
            // Setting ExpiresAt to now makes the row inactive, because active rows need ExpiresAt
            // later than now.
            row.ExpiresAt = now;
            row.UpdatedTime = now;
            row.UpdatedBy = userId;
            row.UpdatedByUserName = userName;
        }

        await _dismissalRepository.UpdateAsync(rows);

        _logger.LogInformation("{UserName} hiện lại {Count} mục loại {IssueType}", userName, rows.Count, model.Type);

        return new AdsIssueDismissResult
        {
            Result = Lada.Framework.DTO.Result.Success,
            AffectedCount = rows.Count,
            Message = $"Đã hiện lại {rows.Count} mục."
        };
    }

    private async Task<AdsIssueSource> LoadSourceAsync(
        AdsPlatform? platform, int? adsAccountId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Connections and accounts are loaded unfiltered; the platform and account filters reach
        // the classifier only through the snapshot fields.
        var connections = await _connectionRepository.Query().AsNoTracking().ToListAsync(cancellationToken);
        var accounts = await _accountRepository.Query().AsNoTracking().ToListAsync(cancellationToken);

        var scoped = ScopedCampaigns(platform, adsAccountId);
        // Only campaigns whose sync failed or is missing are loaded in full.
        var campaigns = await scoped.Where(x => x.SyncStatus == AdsSyncStatus.Failed || x.SyncStatus == AdsSyncStatus.Missing)
            .AsNoTracking().ToListAsync(cancellationToken);

        // HasPublishedCampaign uses the scoped query without the status filter, so it looks at
        // campaigns of every sync status.
        return new AdsIssueSource
        {
            Connections = connections,
            Accounts = accounts,
            Campaigns = campaigns,
            HasPublishedCampaign = await HasPublishedCampaignAsync(scoped, cancellationToken),
            LatestMetricDate = await LoadLatestMetricDateAsync(platform, adsAccountId, cancellationToken),
            Now = now,
            Platform = platform,
            AdsAccountId = adsAccountId
        };
    }

    /// <summary>
    /// Chỉ nạp đúng phần dữ liệu liên quan tới những mục đang định bỏ qua — gọi toàn bộ
    /// `LoadSourceAsync` rồi lọc chỉ để kiểm tra vài id sẽ kéo hết cả tài khoản chỉ vì một
    /// thao tác nhỏ.
    /// </summary>
    private async Task<AdsIssueSource> LoadSourceForDismissAsync(
        AdsIssueEntityType entityType, IReadOnlyList<string> ids, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Accounts are loaded for every entity type, since each snapshot below includes them.
        var accounts = await _accountRepository.Query().AsNoTracking().ToListAsync(cancellationToken);

        switch (entityType)
        {
            // Connection issues need only connections and accounts, not campaigns or metrics.
            case AdsIssueEntityType.Connection:
                return new AdsIssueSource
                {
                    Connections = await _connectionRepository.Query().AsNoTracking().ToListAsync(cancellationToken),
                    Accounts = accounts,
                    Now = now
                };

            // The default branch handles entity types not listed by another case and loads only
            // the requested campaigns, not the whole scope.
            default:
                // Ids that are not GUIDs are dropped, so they match no loaded campaign.
                var guids = ids.Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty)
                    .Where(g => g != Guid.Empty).ToList();
                // When no id parses, the database query is skipped.
                var campaigns = guids.Count == 0
                    ? new List<AdsCampaign>()
                    : await _campaignRepository.Query()
                        .Where(x => guids.Contains(x.Id)
                                 && (x.SyncStatus == AdsSyncStatus.Failed || x.SyncStatus == AdsSyncStatus.Missing))
                        .AsNoTracking().ToListAsync(cancellationToken);
                return new AdsIssueSource { Accounts = accounts, Campaigns = campaigns, Now = now };

            // Account issues use the publication flag and the latest metric date across all
            // platforms and accounts, since the request carries no scope.
            case AdsIssueEntityType.Account:
                return new AdsIssueSource
                {
                    Accounts = accounts,
                    HasPublishedCampaign = await HasPublishedCampaignAsync(_campaignRepository.Query(), cancellationToken),
                    LatestMetricDate = await LoadLatestMetricDateAsync(null, null, cancellationToken),
                    Now = now
                };

            case AdsIssueEntityType.Platform:
                // Sức khoẻ kết nối (cả khoá ảo lẫn `Platform:None`) tính lại từ nguồn tài khoản.
                return new AdsIssueSource { Accounts = accounts, Now = now };
        }
    }

    /// <summary>
    /// Builds an untracked-by-default filter chain; each filter is added only when its argument has
    /// a value.
    /// </summary>
    private IQueryable<AdsCampaign> ScopedCampaigns(AdsPlatform? platform, int? adsAccountId)
    {
        var query = _campaignRepository.Query();
        if (platform.HasValue) query = query.Where(x => x.Platform == platform.Value);
        if (adsAccountId.HasValue) query = query.Where(x => x.AdsAccountId == adsAccountId.Value);
        return query;
    }

    /// <summary>
    /// Returns whether any campaign in the query has a non-empty ExternalId.
    /// </summary>
    private static async Task<bool> HasPublishedCampaignAsync(IQueryable<AdsCampaign> scoped, CancellationToken cancellationToken)
    {
        // Projecting to Guid? makes the no-row result null, so the result depends only on whether
        // a matching row exists.
        var anyPublished = await scoped
            .Where(x => x.ExternalId != null && x.ExternalId != "")
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);
        return anyPublished is not null;
    }

    /// <summary>
    /// Looks only at account-level daily metrics within the optional platform and account scope.
    /// </summary>
    private async Task<DateOnly?> LoadLatestMetricDateAsync(
        AdsPlatform? platform, int? adsAccountId, CancellationToken cancellationToken)
    {
        var query = _metricRepository.Query().Where(x => x.Level == AdsMetricLevel.Account);
        if (platform.HasValue) query = query.Where(x => x.Platform == platform.Value);
        if (adsAccountId.HasValue) query = query.Where(x => x.AdsAccountId == adsAccountId.Value);

        // The nullable cast gives null when there is no metric row, instead of a default date.
        return await query.OrderByDescending(x => x.Date).Select(x => (DateOnly?)x.Date)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<Dictionary<(AdsIssueType Type, AdsIssueEntityType EntityType, string EntityId), string>> LoadActiveDismissalsAsync(
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The query is not limited by type or scope, so all active dismissals are loaded and
        // matched in memory.
        var rows = await _dismissalRepository.Query()
            .AsNoTracking()
            .Where(x => x.ExpiresAt > now)
            .ToListAsync(cancellationToken);

        // Cùng một mục có thể có nhiều bản ghi còn hạn — lấy vân tay của lần bỏ qua gần nhất.
        return rows.GroupBy(x => (x.IssueType, x.EntityType, x.EntityId))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.DismissedAt).First().Fingerprint);
    }

    /// <summary>
    /// Builds the same tuple shape that LoadActiveDismissalsAsync uses as its dictionary key.
    /// </summary>
    private static (AdsIssueType Type, AdsIssueEntityType EntityType, string EntityId) KeyOf(AdsIssueCandidate candidate)
        => (candidate.Type, candidate.EntityType, candidate.EntityId);

    /// <summary>
    /// Sets the fields shared by new and renewed dismissals, leaving creation fields to the caller.
    /// </summary>
    private static void ApplyDismiss(
        AdsIssueDismissal row, string fingerprint, DateTimeOffset expiresAt, string? reason,
        DateTimeOffset now, int userId, string userName)
    {
        // The fingerprint stored here is what ListAsync compares against later; a changed
        // fingerprint makes the item visible again.
        row.Fingerprint = fingerprint;
        row.ExpiresAt = expiresAt;
        row.Reason = reason;
        row.DismissedAt = now;
        row.DismissedBy = userId;
        row.DismissedByUserName = userName;
        row.UpdatedTime = now;
        row.UpdatedBy = userId;
        row.UpdatedByUserName = userName;
    }

    /// <summary>
    /// Null input gives an empty list; ids that are empty after normalization are dropped, and
    /// duplicates are removed by ordinal comparison, so ids that differ only in case stay separate.
    /// </summary>
    private static List<string> NormalizeIds(IEnumerable<string>? raw)
        => (raw ?? [])
           .Select(AdsIssueClassifier.NormalizeEntityId)
           .Where(x => x.Length > 0)
           .Distinct(StringComparer.Ordinal)
           .ToList();

    /// <summary>
    /// Shows at most three ids: ["a","b","c","d"] becomes "a, b, c…", while three or fewer ids are
    /// shown without the ellipsis.
    /// </summary>
    private static string Preview(IReadOnlyList<string> ids)
        => string.Join(", ", ids.Take(3)) + (ids.Count > 3 ? "…" : string.Empty);

    /// <summary>
    /// Failure results carry only a message; AffectedCount is left unset.
    /// </summary>
    private static AdsIssueDismissResult Failed(string message)
        => new()
        {
            Result = Lada.Framework.DTO.Result.Failed,
            Message = message
        };
}
