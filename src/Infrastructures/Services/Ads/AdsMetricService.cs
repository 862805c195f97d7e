/*
 * Pulls daily advertising metrics from a platform adapter into AdsMetricDaily rows and answers
 * dashboard queries over those rows. SyncMetricsAsync checks the date range, account, adapter and
 * requested level, then fetches remote rows. It maps each external ID to a local entity ID through
 * BuildCanonicalMapAsync, updates or inserts one row per (EntityId, Date), and writes a sync log
 * entry. SyncAllActiveAccountsAsync repeats that at campaign level for each eligible account and
 * merges the counts. The read methods load campaign-level rows, mostly through QueryByFilter, and
 * aggregate them in memory, handing totals and ratios to AdsMetricAggregator.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// Đồng bộ và tra cứu số liệu quảng cáo: kéo chỉ số theo ngày từ nền tảng về, lưu lại
/// rồi gom theo kênh/chiến dịch/nhóm/mục quảng cáo.
/// </summary>
public class AdsMetricService : IAdsMetricService
{
    /// <summary>
    /// Daily metric rows: written by the sync methods and read by every query method below.
    /// </summary>
    private readonly IRepository<AdsMetricDaily> _repository;
    private readonly IRepository<AdsAccount> _accountRepository;
    private readonly IRepository<AdsCampaign> _campaignRepository;
    private readonly IRepository<AdsGroup> _groupRepository;
    private readonly IRepository<AdsItem> _itemRepository;
    private readonly IRepository<AdsKeyword> _keywordRepository;
    /// <summary>
    /// Resolves the platform-specific adapter that fetches metrics and reports which metric levels
    /// it supports.
    /// </summary>
    private readonly IAdsPlatformAdapterFactory _adapterFactory;
    /// <summary>
    /// Receives one log entry per adapter fetch attempt, whether it succeeded or failed, through
    /// LogAsync.
    /// </summary>
    private readonly IAdsSyncLogService _syncLogService;
    private readonly ILogger<AdsMetricService> _logger;

    public AdsMetricService(
        IRepository<AdsMetricDaily> repository,
        IRepository<AdsAccount> accountRepository,
        IRepository<AdsCampaign> campaignRepository,
        IRepository<AdsGroup> groupRepository,
        IRepository<AdsItem> itemRepository,
        IRepository<AdsKeyword> keywordRepository,
        IAdsPlatformAdapterFactory adapterFactory,
        IAdsSyncLogService syncLogService,
        ILogger<AdsMetricService> logger)
    {
        _repository = repository;
        _accountRepository = accountRepository;
        _campaignRepository = campaignRepository;
        _groupRepository = groupRepository;
        _itemRepository = itemRepository;
        _keywordRepository = keywordRepository;
        _adapterFactory = adapterFactory;
        _syncLogService = syncLogService;
        _logger = logger;
    }

    /// <summary>
    /// Đồng bộ số liệu của một tài khoản quảng cáo trong khoảng ngày.
    /// Replace theo khoá tự nhiên <c>(EntityId, Date)</c>: cùng cặp giá trị
    /// dù chạy bao nhiêu lần cũng chỉ tạo/cập nhật đúng một bản ghi.
    /// </summary>
    public async Task<AdsMetricSyncResult> SyncMetricsAsync(
        int adsAccountId,
        DateOnly from,
        DateOnly to,
        AdsMetricLevel level,
        int userId,
        string userName,
        CancellationToken cancellationToken = default)
    {
        // An equal from and to is allowed and syncs a single day. This and the next three checks
        // return a Fail result before any adapter call, so they write no sync log entry.
        if (from > to)
            return Failed("Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc.");

        // AdsConnection is eagerly loaded because the adapter fetch needs it. A soft-deleted
        // account is treated the same as a missing one.
        var account = await _accountRepository.Query()
            .Include(x => x.AdsConnection)
            .FirstOrDefaultAsync(x => x.Id == adsAccountId && !x.IsDeleted, cancellationToken);
        if (account is null)
            return Failed("Không tìm thấy tài khoản quảng cáo.");

        // A null adapter means the account's platform has no implementation registered in the
        // factory.
        var adapter = _adapterFactory.TryGetAdapter(account.Platform);
        if (adapter is null)
            return Failed($"Nền tảng quảng cáo {account.Platform} chưa được hỗ trợ.");

        // Tài khoản quản lý (MCC) không có số liệu riêng.
        if (account.IsManager)
        {
            return Failed(
                $"\"{account.Name}\" là tài khoản quản lý (MCC) nên không có số liệu. "
                + "Hãy đồng bộ số liệu trên từng tài khoản quảng cáo nằm dưới nó.");
        }

        // The requested level must be in the adapter's declared capabilities; otherwise the fetch
        // is never attempted.
        var capabilities = adapter.GetCapabilities();
        if (!capabilities.SupportedMetricLevels.Contains(level))
        {
            return Failed(
                $"{capabilities.DisplayName} không hỗ trợ lấy số liệu ở cấp {level.GetDescriptionSafe()}.");
        }

        // The stopwatch covers only the remote fetch, so the logged duration leaves out the
        // database work that follows.
        var stopwatch = Stopwatch.StartNew();
        List<AdsMetricDto> remote;
        try
        {
            remote = await adapter.FetchMetricsAsync(
                account.AdsConnection, account.ExternalId, from, to, level, cancellationToken);
        }
        catch (Exception ex)
        {
            // A fetch exception is not rethrown: it is logged as a failed sync with zero records,
            // and its message becomes the returned Fail message.
            stopwatch.Stop();
            await LogAsync(account, level, false, ex.Message, stopwatch.ElapsedMilliseconds, 0, userId, userName);
            _logger.LogError(ex, "Đồng bộ số liệu thất bại cho tài khoản {AccountId}", adsAccountId);
            return Failed(ex.Message);
        }
        stopwatch.Stop();

        // The map is built for the same level that was fetched. A level missing from its switch
        // throws NotSupportedException here, outside the try block, so that exception reaches the
        // caller directly.
        var canonicalIdByExternalId = await BuildCanonicalMapAsync(adsAccountId, level, cancellationToken);

        // Nạp trước toàn bộ bản ghi trùng khoá tự nhiên để replace O(1) thay vì một truy vấn
        // riêng cho từng dòng dữ liệu trả về.
        var existingByKey = (await _repository.Query()
            .Where(x => x.AdsAccountId == adsAccountId && x.Level == level && x.Date >= from && x.Date <= to && !x.IsDeleted)
            .ToListAsync(cancellationToken))
            .GroupBy(x => (x.EntityId, x.Date))
            .ToDictionary(g => g.Key, g => g.First());

        // TotalCount counts every remote row, and each row below increments exactly one of
        // Created, Updated or Skipped, so those three always add up to TotalCount.
        var result = new AdsMetricSyncResult { TotalCount = remote.Count };

        foreach (var dto in remote)
        {
            // Rows are matched on the platform's external ID only; local entities come solely from
            // the map built above.
            if (!canonicalIdByExternalId.TryGetValue(dto.ExternalId, out var entityId))
            {
                // Đồng bộ số liệu không tạo mới cả cây sản phẩm: nếu chiến dịch/nhóm/mục chưa
                // được đồng bộ về, bỏ qua dòng này.
                result.SkippedCount++;
                continue;
            }

            // If duplicate stored rows already share a key, the dictionary kept the first of them,
            // and only that row is overwritten.
            if (existingByKey.TryGetValue((entityId, dto.Date), out var existing))
            {
                ApplyMetric(existing, dto, account);
                // Audit fields are set here, and not in ApplyMetric, because ApplyMetric also
                // serves new rows, which get creation fields as well.
                existing.UpdatedTime = DateTimeOffset.Now;
                existing.UpdatedBy = userId;
                existing.UpdatedByUserName = userName;
                // Saved one row at a time through the repository. When that happens relative to
                // the rest of the loop depends on the repository implementation.
                await _repository.UpdateAsync(existing);
                result.UpdatedCount++;
            }
            else
            {
                // Identity and ownership fields are set once at creation. ApplyMetric then fills
                // the metric values, the same way as for updates.
                var entity = new AdsMetricDaily
                {
                    Id = Guid.NewGuid(),
                    Level = level,
                    EntityId = entityId,
                    Date = dto.Date,
                    Platform = account.Platform,
                    AdsAccountId = account.Id,
                    CreatedTime = DateTimeOffset.Now,
                    UpdatedTime = DateTimeOffset.Now,
                    CreatedBy = userId,
                    CreatedByUserName = userName,
                    UpdatedBy = userId,
                    UpdatedByUserName = userName,
                };
                ApplyMetric(entity, dto, account);
                await _repository.InsertAsync(entity);
                // Registering the new row means a second remote row with the same entity and date
                // updates it instead of inserting a duplicate. For example, two rows for one
                // campaign on one day give Created 1, Updated 1.
                existingByKey[(entityId, dto.Date)] = entity;
                result.CreatedCount++;
            }
        }

        // The logged record count is the full remote count, which includes any rows that were
        // skipped.
        await LogAsync(account, level, true, null, stopwatch.ElapsedMilliseconds, remote.Count, userId, userName);

        result.Result = Result.Success;
        result.Message =
            $"Đã đồng bộ {remote.Count} dòng số liệu: thêm {result.CreatedCount}, "
            + $"cập nhật {result.UpdatedCount}, bỏ qua {result.SkippedCount}.";
        return result;
    }

    /// <summary>
    /// Đồng bộ số liệu cấp chiến dịch cho toàn bộ tài khoản đang bật, không phải MCC — dùng
    /// cho task Hangfire lặp lại.
    /// </summary>
    public async Task<AdsMetricSyncResult> SyncAllActiveAccountsAsync(
        DateOnly from,
        DateOnly to,
        int userId,
        string userName,
        CancellationToken cancellationToken = default)
    {
        // Same range check as SyncMetricsAsync, repeated so that an inverted range fails once
        // instead of once per account.
        if (from > to)
            return Failed("Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc.");

        // Only Id and Name are loaded; each account is reloaded with its connection inside
        // SyncMetricsAsync. The IsActive filter is applied only here, not in SyncMetricsAsync.
        var accounts = await _accountRepository.Query()
            .Where(x => x.IsActive && !x.IsManager && !x.IsDeleted)
            .Select(x => new { x.Id, x.Name })
            .ToListAsync(cancellationToken);

        if (accounts.Count == 0)
            return Failed("Chưa có tài khoản quảng cáo nào bật đồng bộ định kỳ.");

        // Counts start at zero, and only successful accounts add to them; a failed account
        // contributes only its error text.
        var aggregate = new AdsMetricSyncResult();
        var errors = new List<string>();

        foreach (var account in accounts)
        {
            // Accounts are synced one after another, always at campaign level and over the same
            // date range.
            var result = await SyncMetricsAsync(
                account.Id, from, to, AdsMetricLevel.Campaign, userId, userName, cancellationToken);
            if (result.Result == Result.Success)
            {
                aggregate.CreatedCount += result.CreatedCount;
                aggregate.UpdatedCount += result.UpdatedCount;
                aggregate.SkippedCount += result.SkippedCount;
                aggregate.TotalCount += result.TotalCount;
            }
            else
            {
                // Prefixing the account name keeps failures identifiable once all messages are
                // joined into one string.
                errors.Add($"{account.Name}: {result.Message}");
            }
        }

        // Partial success still counts as success. For example, 5 accounts with 2 failures give
        // "3/5" and Result.Success; only when every account fails is the result Fail.
        var succeeded = accounts.Count - errors.Count;
        aggregate.Result = succeeded > 0 ? Result.Success : Result.Fail;
        aggregate.Message =
            $"Đã đồng bộ {succeeded}/{accounts.Count} tài khoản — "
            + $"thêm {aggregate.CreatedCount}, cập nhật {aggregate.UpdatedCount} dòng số liệu.";
        if (errors.Count > 0)
            aggregate.Message += $" Lỗi: {string.Join("; ", errors)}";

        return aggregate;
    }

    /// <summary>
    /// Every metric field is overwritten, not added to, so re-syncing a day replaces its values.
    /// Ctr and Cpc are stored as the platform supplied them, and a null currency falls back to the
    /// account's currency.
    /// </summary>
    private static void ApplyMetric(AdsMetricDaily entity, AdsMetricDto dto, AdsAccount account)
    {
        entity.ExternalId = dto.ExternalId;
        entity.Impressions = dto.Impressions;
        entity.Clicks = dto.Clicks;
        entity.Cost = dto.Cost;
        entity.CurrencyCode = dto.CurrencyCode ?? account.CurrencyCode;
        entity.Conversions = dto.Conversions;
        entity.ConversionValue = dto.ConversionValue;
        entity.Ctr = dto.Ctr;
        entity.Cpc = dto.Cpc;
        entity.VideoViews = dto.VideoViews;
        entity.RawResponseJson = dto.RawResponseJson;
        entity.LastSyncedAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// Dựng map <c>ExternalId → CanonicalId</c> từ đúng bảng cây quảng cáo theo cấp đang sync.
    /// Dictionary key thuần <c>string</c> để tra nhanh khi duyệt kết quả API — lookup key
    /// composite nằm ở bước replace bên trên.
    /// </summary>
    private async Task<Dictionary<string, Guid>> BuildCanonicalMapAsync(
        int adsAccountId,
        AdsMetricLevel level,
        CancellationToken cancellationToken)
    {
        // Rows without an ExternalId are excluded, because they cannot match remote data. The key
        // is the platform's external ID and the value is the local Guid written to
        // AdsMetricDaily.EntityId.
        switch (level)
        {
            case AdsMetricLevel.Campaign:
                var campaigns = await _campaignRepository.Query()
                    .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted && x.ExternalId != null)
                    .Select(x => new { x.Id, x.ExternalId })
                    .ToListAsync(cancellationToken);
                // Grouping before ToDictionary avoids a duplicate-key exception. When two rows
                // share an external ID, the first one returned wins; with no OrderBy, which row
                // comes first is not fixed.
                return campaigns
                    .GroupBy(x => x.ExternalId!)
                    .ToDictionary(g => g.Key, g => g.First().Id);

            case AdsMetricLevel.Group:
                var groups = await _groupRepository.Query()
                    .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted && x.ExternalId != null)
                    .Select(x => new { x.Id, x.ExternalId })
                    .ToListAsync(cancellationToken);
                return groups
                    .GroupBy(x => x.ExternalId!)
                    .ToDictionary(g => g.Key, g => g.First().Id);

            case AdsMetricLevel.Item:
                var items = await _itemRepository.Query()
                    .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted && x.ExternalId != null)
                    .Select(x => new { x.Id, x.ExternalId })
                    .ToListAsync(cancellationToken);
                return items
                    .GroupBy(x => x.ExternalId!)
                    .ToDictionary(g => g.Key, g => g.First().Id);

            case AdsMetricLevel.Keyword:
                // Negative keywords are left out of the map, so any remote metrics for them are
                // counted as skipped during the sync.
                var keywords = await _keywordRepository.Query()
                    .Where(x => x.AdsAccountId == adsAccountId && !x.IsDeleted
                        && !x.IsNegative && x.ExternalId != null)
                    .Select(x => new { x.Id, x.ExternalId })
                    .ToListAsync(cancellationToken);
                return keywords
                    .GroupBy(x => x.ExternalId!)
                    .ToDictionary(g => g.Key, g => g.First().Id);

            // Reached for any level without a branch above; the message tells the maintainer where
            // to add one.
            default:
                throw new NotSupportedException(
                    $"Chưa hỗ trợ đồng bộ số liệu ở cấp {level}. "
                    + "Hãy bổ sung nhánh tương ứng trong BuildCanonicalMapAsync trước khi dùng cấp này.");
        }
    }

    /// <summary>
    /// Filters by level and entity only, so it works at any level for which rows exist. Rows are
    /// sorted by date before being handed to the aggregator.
    /// </summary>
    public async Task<AdsMetricSummaryItem> GetSummaryAsync(
        AdsMetricLevel level,
        Guid entityId,
        DateOnly from,
        DateOnly to)
    {
        var rows = await _repository.Query()
            .Where(x => x.Level == level && x.EntityId == entityId
                && x.Date >= from && x.Date <= to && !x.IsDeleted)
            .OrderBy(x => x.Date)
            .ToListAsync();

        return Summarize(rows, from, to);
    }

    /// <summary>
    /// Account totals are built from campaign-level rows only; rows stored at other levels for the
    /// same account do not add to them.
    /// </summary>
    public async Task<AdsMetricSummaryItem> GetAccountSummaryAsync(int adsAccountId, DateOnly from, DateOnly to)
    {
        var rows = await _repository.Query()
            .Where(x => x.AdsAccountId == adsAccountId && x.Level == AdsMetricLevel.Campaign
                && x.Date >= from && x.Date <= to && !x.IsDeleted)
            .OrderBy(x => x.Date)
            .ToListAsync();

        return Summarize(rows, from, to);
    }

    /// <summary>
    /// The current period uses the caller's filter; the previous period is derived from it so the
    /// dashboard can show change between the two.
    /// </summary>
    public async Task<AdsMetricOverviewItem> GetOverviewAsync(AdsMetricFilter filter)
    {
        var rows = await QueryByFilter(filter).OrderBy(x => x.Date).ToListAsync();

        // Kỳ trước liền kề, cùng độ dài — dùng cho phần so sánh tăng/giảm của dashboard.
        var dayCount = filter.DayCount;
        var previousTo = filter.FromDate.AddDays(-1);
        var previousFrom = previousTo.AddDays(-(dayCount - 1));
        // Only platform and account are carried over from the original filter; the dates are
        // replaced with the previous period.
        var previousFilter = new AdsMetricFilter
        {
            FromDate = previousFrom,
            ToDate = previousTo,
            Platform = filter.Platform,
            AdsAccountId = filter.AdsAccountId,
        };
        var previousRows = await QueryByFilter(previousFilter).ToListAsync();

        // QueryByFilter returns only campaign-level rows, so distinct EntityId values count
        // campaigns. LastSyncedAt is null when the current period has no rows.
        return new AdsMetricOverviewItem
        {
            Current = Summarize(rows, filter.FromDate, filter.ToDate),
            Previous = Summarize(previousRows, previousFrom, previousTo),
            AccountCount = rows.Select(x => x.AdsAccountId).Distinct().Count(),
            CampaignCount = rows.Select(x => x.EntityId).Distinct().Count(),
            LastSyncedAt = rows.Count > 0 ? rows.Max(x => x.LastSyncedAt) : null,
        };
    }

    /// <summary>
    /// Ngày phát sinh số liệu mới nhất và thời điểm đồng bộ mới nhất theo bộ lọc hiện tại.
    /// </summary>
    public async Task<AdsMetricStatusItem> GetMetricsStatusAsync(AdsPlatform? platform, int? adsAccountId)
    {
        // Status reads campaign-level rows only, the same level that the scheduled sync writes.
        var query = _repository.Query()
            .Where(x => x.Level == AdsMetricLevel.Campaign && !x.IsDeleted);

        if (platform.HasValue)
            query = query.Where(x => x.Platform == platform.Value);
        if (adsAccountId.HasValue)
            query = query.Where(x => x.AdsAccountId == adsAccountId.Value);

        // Grouping on a constant gets both maximums in a single query. The DateOnly? cast lets Max
        // return null instead of failing. An empty set yields no group, so FirstOrDefaultAsync
        // returns null.
        var status = await query
            .GroupBy(x => 1)
            .Select(g => new AdsMetricStatusItem
            {
                LatestDate = g.Max(x => (DateOnly?)x.Date),
                LastSyncedAt = g.Max(x => x.LastSyncedAt),
            })
            .FirstOrDefaultAsync();

        return status ?? new AdsMetricStatusItem();
    }

    /// <summary>
    /// Chuỗi <c>date → metrics</c> cho biểu đồ, gom theo ngày/tuần/tháng tuỳ <c>groupBy</c>.
    /// </summary>
    public async Task<List<AdsMetricTimeSeriesItem>> GetTimeSeriesAsync(
        AdsMetricFilter filter, AdsMetricGroupBy groupBy)
    {
        // Rows are grouped in memory. Only buckets that have rows appear, so days, weeks or months
        // without data are missing from the series, not shown as zero.
        var rows = await QueryByFilter(filter).ToListAsync();
        if (rows.Count == 0)
            return new List<AdsMetricTimeSeriesItem>();

        // Week buckets start on Monday. A Sunday, DayOfWeek 0, gives (7 + 0 - 1) % 7 = 6 and moves
        // back six days. A Wednesday, 3, gives 2 and moves back two days.
        return rows
            .GroupBy(x => BucketStart(x.Date, groupBy))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Ctr and Cpc are recomputed from the bucket's summed totals, not averaged from
                // the stored daily values. The ratio from SafeRatio is scaled by 100 for display.
                var impressions = g.Sum(x => x.Impressions);
                var clicks = g.Sum(x => x.Clicks);
                var cost = g.Sum(x => x.Cost);
                return new AdsMetricTimeSeriesItem
                {
                    Date = g.Key,
                    Label = BucketLabel(g.Key, groupBy),
                    Impressions = impressions,
                    Clicks = clicks,
                    Cost = cost,
                    Conversions = g.Sum(x => x.Conversions),
                    ConversionValue = g.Sum(x => x.ConversionValue),
                    Ctr = SafeRatio(clicks, impressions) * 100m,
                    Cpc = SafeDivide(cost, clicks),
                };
            })
            .ToList();
    }

    public async Task<List<AdsMetricPlatformItem>> GetByPlatformAsync(AdsMetricFilter filter)
    {
        // The platform breakdown uses the same filtered campaign-level rows as the other dashboard
        // queries.
        var rows = await QueryByFilter(filter).ToListAsync();
        if (rows.Count == 0)
            return new List<AdsMetricPlatformItem>();

        // The grand total across all platforms is the base for CostShare. For example, a platform
        // cost of 300 out of 1200 gives 25.00, and a zero total gives 0.
        var totalCost = rows.Sum(x => x.Cost);

        return rows
            .GroupBy(x => x.Platform)
            .Select(g =>
            {
                var impressions = g.Sum(x => x.Impressions);
                var clicks = g.Sum(x => x.Clicks);
                var cost = g.Sum(x => x.Cost);
                var conversions = g.Sum(x => x.Conversions);
                // The currency is reported only when the whole group uses exactly one. With
                // several currencies, CurrencyCode is null and IsMixedCurrency is set.
                var currencies = DistinctCurrencies(g);
                return new AdsMetricPlatformItem
                {
                    Platform = g.Key,
                    PlatformStr = g.Key.GetDescriptionSafe(),
                    Impressions = impressions,
                    Clicks = clicks,
                    Cost = cost,
                    // Lọc AdsAccountId để trống gom nhiều tài khoản KHÁC NHAU trên cùng 1 nền
                    // tảng: không được giả vờ mọi dòng đều chung currency của dòng đầu tiên.
                    CurrencyCode = currencies.Count == 1 ? currencies[0] : null,
                    IsMixedCurrency = currencies.Count > 1,
                    Conversions = conversions,
                    ConversionValue = g.Sum(x => x.ConversionValue),
                    Ctr = SafeRatio(clicks, impressions) * 100m,
                    Cpc = SafeDivide(cost, clicks),
                    Cpa = conversions > 0 ? Math.Round(cost / conversions, 2) : 0m,
                    CostShare = totalCost > 0 ? Math.Round(cost / totalCost * 100m, 2) : 0m,
                };
            })
            .OrderByDescending(x => x.Cost)
            .ToList();
    }

    public async Task<List<AdsTopCampaignItem>> GetTopCampaignsAsync(
        AdsMetricFilter filter,
        string orderBy,
        int take)
    {
        // Take is clamped: zero or negative becomes 10 and anything above 100 becomes 100, so a
        // take of 500 returns at most 100 items.
        if (take <= 0)
            take = 10;
        if (take > 100)
            take = 100;

        var rows = await QueryByFilter(filter).ToListAsync();
        if (rows.Count == 0)
            return new List<AdsTopCampaignItem>();

        // Platform and account come from the first row of each campaign group.
        var aggregated = rows
            .GroupBy(x => x.EntityId)
            .Select(g =>
            {
                var impressions = g.Sum(x => x.Impressions);
                var clicks = g.Sum(x => x.Clicks);
                var cost = g.Sum(x => x.Cost);
                var conversions = g.Sum(x => x.Conversions);
                var currencies = DistinctCurrencies(g);
                return new AdsTopCampaignItem
                {
                    CampaignId = g.Key,
                    Platform = g.First().Platform,
                    PlatformStr = g.First().Platform.GetDescriptionSafe(),
                    AdsAccountId = g.First().AdsAccountId,
                    Impressions = impressions,
                    Clicks = clicks,
                    Cost = cost,
                    CurrencyCode = currencies.Count == 1 ? currencies[0] : null,
                    Conversions = conversions,
                    ConversionValue = g.Sum(x => x.ConversionValue),
                    Ctr = SafeRatio(clicks, impressions) * 100m,
                    Cpc = SafeDivide(cost, clicks),
                    Cpa = conversions > 0 ? Math.Round(cost / conversions, 2) : 0m,
                };
            })
            .ToList();

        // All campaigns are sorted before cutting, so the top list is ranked over the whole
        // filtered set, not just one page of it.
        var sorted = SortTopCampaigns(aggregated, orderBy).Take(take).ToList();

        // Tên chiến dịch / tài khoản chỉ đưa vào cho đúng tập đã cắt — fetch 1 lần batch,
        // không truy vấn theo từng dòng.
        var campaignIds = sorted.Select(x => x.CampaignId).ToList();
        // This lookup has no IsDeleted filter, so soft-deleted campaigns still get their name and
        // status. Only ids with no campaign row at all get the deleted-campaign label.
        var campaignById = await _campaignRepository.Query()
            .Where(x => campaignIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Name, x.Status })
            .ToListAsync();
        // Grouping by Id guards ToDictionary against duplicate keys; the same pattern is used for
        // accounts below.
        var campaignLookup = campaignById.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());

        var accountIds = sorted.Select(x => x.AdsAccountId).Distinct().ToList();
        var accountById = await _accountRepository.Query()
            .Where(x => accountIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Name })
            .ToListAsync();
        var accountLookup = accountById.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Name);

        foreach (var item in sorted)
        {
            if (campaignLookup.TryGetValue(item.CampaignId, out var campaign))
            {
                item.CampaignName = campaign.Name;
                item.Status = campaign.Status;
                item.StatusStr = campaign.Status.GetDescriptionSafe();
            }
            else
                item.CampaignName = "(Chiến dịch đã xoá)";

            // An account that cannot be found leaves AdsAccountName at its default value.
            if (accountLookup.TryGetValue(item.AdsAccountId, out var accountName))
                item.AdsAccountName = accountName;
        }

        return sorted;
    }

    /// <summary>
    /// Returns an unexecuted query fixed to campaign level and the filter's date range, so callers
    /// can add ordering before loading it. Platform and account filters apply only when they have
    /// values.
    /// </summary>
    private IQueryable<AdsMetricDaily> QueryByFilter(AdsMetricFilter filter)
    {
        var query = _repository.Query()
            .Where(x => x.Level == AdsMetricLevel.Campaign
                && x.Date >= filter.FromDate && x.Date <= filter.ToDate && !x.IsDeleted);

        if (filter.Platform.HasValue)
            query = query.Where(x => x.Platform == filter.Platform.Value);
        if (filter.AdsAccountId.HasValue)
            query = query.Where(x => x.AdsAccountId == filter.AdsAccountId.Value);

        return query;
    }

    /// <summary>
    /// Map sort-key từ query string sang sắp xếp in-memory — chỉ chấp nhận whitelist này,
    /// mặc định sắp theo chi phí giảm dần.
    /// </summary>
    private static List<AdsTopCampaignItem> SortTopCampaigns(List<AdsTopCampaignItem> items, string? orderBy)
    {
        // Null and whitespace are treated as an empty key, and matching ignores case. Any unknown
        // key falls through to sorting by cost, descending.
        var key = (orderBy ?? string.Empty).Trim().ToLowerInvariant();
        return key switch
        {
            "clicks" => items.OrderByDescending(x => x.Clicks).ToList(),
            "impressions" => items.OrderByDescending(x => x.Impressions).ToList(),
            "conversions" => items.OrderByDescending(x => x.Conversions).ToList(),
            "conversionvalue" => items.OrderByDescending(x => x.ConversionValue).ToList(),
            "ctr" => items.OrderByDescending(x => x.Ctr).ToList(),
            // Chiến dịch không có chuyển đổi (Cpa = 0) luôn nằm cuối thay vì lên đầu danh sách.
            "cpa" => items.OrderBy(x => x.Conversions > 0 ? 0 : 1).ThenBy(x => x.Cpa).ToList(),
            _ => items.OrderByDescending(x => x.Cost).ToList(),
        };
    }

    /// <summary>
    /// Ngày bắt đầu của bucket thời gian: thứ Hai của tuần, ngày 1 của tháng, hoặc chính ngày đó.
    /// </summary>
    private static DateOnly BucketStart(DateOnly date, AdsMetricGroupBy groupBy) => groupBy switch
    {
        AdsMetricGroupBy.Week => date.AddDays(-((7 + (int)date.DayOfWeek - (int)DayOfWeek.Monday) % 7)),
        AdsMetricGroupBy.Month => new DateOnly(date.Year, date.Month, 1),
        _ => date,
    };

    /// <summary>
    /// A week is labelled with the ISO week number of its Monday, with no year. In the month and
    /// day formats, "/" is the current culture's date separator.
    /// </summary>
    private static string BucketLabel(DateOnly bucketStart, AdsMetricGroupBy groupBy) => groupBy switch
    {
        AdsMetricGroupBy.Week => $"Tuần {ISOWeek.GetWeekOfYear(bucketStart.ToDateTime(TimeOnly.MinValue))}",
        AdsMetricGroupBy.Month => bucketStart.ToString("MM/yyyy"),
        _ => bucketStart.ToString("dd/MM")
    };

    /// <summary>
    /// These four wrappers pass straight through to AdsMetricAggregator, so every method here
    /// shares one implementation of totals and ratios.
    /// </summary>
    private static List<string> DistinctCurrencies(IEnumerable<AdsMetricDaily> rows) =>
        AdsMetricAggregator.DistinctCurrencies(rows);

    private static AdsMetricSummaryItem Summarize(List<AdsMetricDaily> rows, DateOnly from, DateOnly to) =>
        AdsMetricAggregator.Summarize(rows, from, to);

    private static decimal SafeRatio(long numerator, long denominator) =>
        AdsMetricAggregator.SafeRatio(numerator, denominator);

    private static decimal SafeDivide(decimal numerator, long denominator) =>
        AdsMetricAggregator.SafeDivide(numerator, denominator);

    /// <summary>
    /// The Action text carries the level, for example SyncMetrics.Campaign, and Direction is always
    /// Pull for metric syncs.
    /// </summary>
    private Task LogAsync(
        AdsAccount account,
        AdsMetricLevel level,
        bool success,
        string? error,
        long durationMs,
        int recordCount,
        int userId,
        string userName)
    {
        return _syncLogService.WriteAsync(new AdsSyncLogEntry
        {
            AdsConnectionId = account.AdsConnectionId,
            AdsAccountId = account.Id,
            Platform = account.Platform,
            Direction = AdsSyncDirection.Pull,
            Action = $"SyncMetrics.{level}",
            IsSuccess = success,
            ErrorMessage = error,
            DurationMs = durationMs,
            RecordCount = recordCount,
            CreatedBy = userId,
            CreatedByUserName = userName,
        });
    }

    /// <summary>
    /// Used for every early exit; the counters stay at their defaults, so a failed sync reports no
    /// counts.
    /// </summary>
    private static AdsMetricSyncResult Failed(string message) =>
        new()
        {
            Result = Result.Fail,
            Message = message
        };
}
