/*
 * Serves the read side of per-agency franchise wallets: filtered, paged entry searches with
 * balance totals, single-entry lookup, a per-agency wallet list, and the wallet configuration
 * history. Each public method first resolves the caller's access from their user id. Queries are
 * then narrowed to one pinned agency, or to the agencies that access lists, unless the caller can
 * manage. Entries become items through ToItemsAsync, which receives the dual-approval threshold
 * read from app config. Settlement codes are attached afterwards by a separate lookup, and only
 * when the settlement repository was supplied.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using EntryStatus = Lada.Framework.Data.Domains.Network.FranchiseWalletEntryStatus;
using ProvisionalStatus = Lada.Framework.Data.Domains.Network.FranchiseProvisionalStatus;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Ví bưu cục nhượng quyền (sub-wallet kiểu Shopee).
/// </summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
    /// <summary>
    /// App config key read by DualApprovalThresholdAsync; its value must be an invariant-culture
    /// number above zero to take effect.
    /// </summary>
    public const string DualApprovalThresholdKey = "FranchiseWallet.DualApprovalThreshold";

    /// <summary>
    /// Paging bounds passed to SmartTableParamHelper.ReadPaging; MaxPageSize also caps how many
    /// configuration changes are returned.
    /// </summary>
    private const int DefaultPageSize = 25;
    private const int MaxPageSize     = 200;

    private readonly IRepository<FranchiseWallet>                         _walletRepo;
    private readonly IRepository<FranchiseWalletEntry>                    _entryRepo;
    private readonly IRepository<FranchiseLedgerIssue>                    _issueRepo;
    private readonly IRepository<Agency>                                  _agencyRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepo;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepo;
    private readonly IUserRoleResolver                                    _roleResolver;
    private readonly IAppConfigService                                    _appConfig;
    private readonly IFranchiseLedgerService                              _ledger;
    private readonly ILogger<FranchiseWalletService>                      _logger;
    /// <summary>
    /// Source of the current time, injectable so tests can fix it; defaults to
    /// DateTimeHelper.CurrentTime.
    /// </summary>
    private readonly Func<DateTimeOffset>                                 _clock;
    private readonly IRepository<FranchiseSettlement>                     _settlementRepo;
    private readonly IRepository<FranchiseWalletWithdrawal>               _withdrawalRepo;
    private readonly IRepository<FranchiseWalletConfigChange>             _configChangeRepo;
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    private static readonly HashSet<string> CustodyCodes = new(StringComparer.Ordinal)
    {
        FranchiseCustodyCodes.CashOnHand,
        FranchiseCustodyCodes.BankDeposit,
    };

    public FranchiseWalletService(
        IRepository<FranchiseWallet>       walletRepo,
        IRepository<FranchiseWalletEntry>  entryRepo,
        IRepository<FranchiseLedgerIssue>  issueRepo,
        IRepository<Agency>                agencyRepo,
        IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepo,
        IUserRepository<Lada.Framework.Data.Domains.Identity.User>  userRepo,
        IUserRoleResolver                  roleResolver,
        IAppConfigService                  appConfig,
        IFranchiseLedgerService            ledger,
        ILogger<FranchiseWalletService>    logger,
        Func<DateTimeOffset>?              clock = null,
        IRepository<FranchiseSettlement>?  settlementRepo = null,
        IRepository<FranchiseWalletWithdrawal>? withdrawalRepo = null,
        IRepository<FranchiseWalletConfigChange>? configChangeRepo = null)
    {
        _walletRepo     = walletRepo;
        _entryRepo      = entryRepo;
        _issueRepo      = issueRepo;
        _agencyRepo     = agencyRepo;
        _customerRepo   = customerRepo;
        _userRepo       = userRepo;
        _roleResolver   = roleResolver;
        _appConfig      = appConfig;
        _ledger         = ledger;
        _logger         = logger;
        _clock          = clock ?? DateTimeHelper.CurrentTime;
        // The last three repositories are optional and may be stored as null despite the
        // null-forgiving operator. The search and entry methods check the settlement repository
        // before using it, and the history method checks the config-change repository.
        _settlementRepo = settlementRepo!;
        _withdrawalRepo = withdrawalRepo!;
        _configChangeRepo = configChangeRepo!;
    }

    // ----- phạm vi truy cập -----

    public async Task<decimal> DualApprovalThresholdAsync()
    {
        // A missing config value becomes an empty string so that Trim and TryParse never see null.
        var raw = (await _appConfig.GetConfigValueAsync(DualApprovalThresholdKey)) ?? string.Empty;
        // NumberStyles.Number accepts thousands separators, so "7,500,000" gives 7500000. A
        // missing value, blank text, unparseable text, or "0" or "-1" all fall back to 5,000,000.
        return decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed > 0m
            ? parsed
            : 5_000_000m;
    }

    // ----- đọc -----

    /// <summary>What the summary, the wallet list and the entry search count as posted (in the balance) and as provisional (pending, outside it).</summary>
    private static readonly System.Linq.Expressions.Expression<Func<FranchiseWalletEntry, bool>> CountsPosted = e => !e.IsInformational
        && (e.Status == WalletEntryStatus.Posted || e.Status == WalletEntryStatus.Settled || e.Status == WalletEntryStatus.Withdrawn || e.Status == WalletEntryStatus.Adjusted);
    /// <summary>
    /// Informational entries are excluded from both filters, and Pending is the only provisional
    /// status.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<FranchiseWalletEntry, bool>> CountsProvisional = e => !e.IsInformational && e.Status == WalletEntryStatus.Pending;

    public async Task<FranchiseWalletEntrySearchResult> SearchEntriesAsync(SmartTableParam param, InternalPriceActor actor)
    {
        // A caller who cannot manage and has no agencies in scope gets a 403 result rather than an
        // empty page.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanManage && access.Agencies.Count == 0)
        {
            return new FranchiseWalletEntrySearchResult { Code = 403, Message = "Không có dữ liệu Ví trong phạm vi của bạn." };
        }

        Newtonsoft.Json.Linq.JObject? predicate = param?.Search?.PredicateObject;
        // The access record is copied with the parsed search predicate attached; the original
        // access value is left as it was.
        access = access with { Search = FranchiseWalletEntrySearch.From(predicate) };
        var query = _entryRepo.Query();
        // A pinned single agency takes precedence. Managers with no pinned agency see every
        // agency, and everyone else sees only the agency ids in their access map.
        if (access.SingleAgencyId is { } scoped)
        {
            query = query.Where(e => e.AgencyId == scoped);
        }
        else if (!access.CanManage)
        {
            var agencyIds = access.Agencies.Keys.ToList();
            query = query.Where(e => agencyIds.Contains(e.AgencyId));
        }

        // Search filters narrow the scope further and never widen it, because they are added on
        // top of the scope filter. The account (scope and agency) gives Balance and ProvisionalTotal.
        var account = query;
        // Only the AgencyId filter is also applied to account. Type, status and date filters
        // change the page and the "InFilter" totals but not Balance or ProvisionalTotal.
        if (access.Search is { } search)
        {
            if (search.AgencyId is { } agencyId)
            {
                query = account = query.Where(e => e.AgencyId == agencyId);
            }
            if (search.EventType is { } eventType)
            {
                query = query.Where(e => e.EventType == eventType);
            }
            if (search.Status is { } status)
            {
                query = query.Where(e => e.Status == status);
            }
            if (search.FromDate is { } fromDate)
            {
                query = query.Where(e => e.EventAt >= fromDate);
            }
            if (search.ToDate is { } toDate)
            {
                query = query.Where(e => e.EventAt <= toDate);
            }
        }

        // Paging is read before param.Search is created, and the Skip and Take values are applied
        // inside customRequest after the newest-first ordering.
        var paging = SmartTableParamHelper.ReadPaging(param, DefaultPageSize, MaxPageSize);
        param.Search ??= new SmartTableSearch();
        param.Search.IsEnablePaging = true;

        // Mặc định: sự kiện mới nhất trước.
        var result = query.SmartTableSearch(param,
            customRequest: q =>
            {
                // Id breaks ties between entries with equal EventAt, which keeps page boundaries
                // stable.
                q = q.OrderByDescending(e => e.EventAt).ThenByDescending(e => e.Id);
                // Skipping after ordering means page two with a page size of 25 skips the 25
                // newest matching entries.
                q = q.Skip(paging.SkipCount).Take(paging.Take);
                return q;
            });
        var entries = await result.Data.ToListAsync();

        // The threshold is read once per page and handed to ToItemsAsync for every entry.
        var items = await ToItemsAsync(entries, await DualApprovalThresholdAsync());

        // Đối khớp settlement cho dòng cash collect — một truy vấn cho cả trang.
        var settlementIds = items
            .Where(i => i.SettlementId.HasValue)
            .Select(i => i.SettlementId!.Value)
            .Distinct()
            .ToList();
        // Distinct settlement ids from the whole page are resolved in one query.
        if (settlementIds.Count > 0 && _settlementRepo is not null)
        {
            var settlements = await _settlementRepo.Query()
                .Where(s => settlementIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Code })
                .ToDictionaryAsync(s => s.Id, s => s.Code);
            foreach (var item in items)
            {
                // Items whose settlement id has no matching row keep the SettlementCode that
                // ToItemsAsync gave them.
                if (item.SettlementId.HasValue && settlements.TryGetValue(item.SettlementId.Value, out var code))
                {
                    item.SettlementCode = code;
                }
            }
        }

        // Each total is a separate database sum, and a nullable cast turns an empty set into 0.
        // For example, a Status = Pending filter leaves PostedTotalInFilter at 0, because no
        // Pending entry passes CountsPosted, while Balance still covers every posted entry of the
        // agency.
        return new FranchiseWalletEntrySearchResult
        {
            Code           = 200,
            Message        =  "",
            Items           = items,
            SmartTableResult = result.Items,
            Balance          = await account.Where(CountsPosted).SumAsync(e => (decimal?)e.Amount) ?? 0m,
            ProvisionalTotal = await account.Where(CountsProvisional).SumAsync(e => (decimal?)e.Amount) ?? 0m,
            PostedTotalInFilter      = await query.Where(CountsPosted).SumAsync(e => (decimal?)e.Amount) ?? 0m,
            ProvisionalTotalInFilter = await query.Where(CountsProvisional).SumAsync(e => (decimal?)e.Amount) ?? 0m,
        };
    }

    public async Task<InternalPriceResult<FranchiseWalletEntryItem>> GetEntryAsync(long id, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // The entry is looked up before scope is checked, so a missing id returns NotFound
        // whatever the caller's access.
        var entry = await _entryRepo.Query().FirstOrDefaultAsync(e => e.Id == id);
        if (entry is null)
        {
            return InternalPriceResult<FranchiseWalletEntryItem>.NotFound("Không tìm thấy dòng Ví.");
        }
        // CanAccessAgency decides whether the caller may see this entry's agency; a refusal
        // returns Forbidden.
        if (!access.CanAccessAgency(entry.AgencyId))
        {
            return InternalPriceResult<FranchiseWalletEntryItem>.Forbidden("Bưu cục chỉ xem được ví của chính mình.");
        }

        // The single entry goes through the same ToItemsAsync path as a search page, so one item
        // is always returned.
        var items = await ToItemsAsync(new List<FranchiseWalletEntry> { entry }, await DualApprovalThresholdAsync());
        var item  = items.Single();
        // The settlement code is fetched by id; if no settlement matches, FirstOrDefaultAsync sets
        // SettlementCode to null.
        if (item.SettlementId is { } sid && _settlementRepo is not null)
        {
            item.SettlementCode = await _settlementRepo.Query()
                .Where(s => s.Id == sid)
                .Select(s => s.Code)
                .FirstOrDefaultAsync();
        }
        return InternalPriceResult<FranchiseWalletEntryItem>.Ok(item);
    }

    // ----- hồ sơ Ví (kiểu Shopee): số dư + bù đắp chờ duyệt + cấu hình + ngân hàng -----

    private static FranchiseWalletListItem ToListItem(
        Agency a, FranchiseWallet? w, decimal balance, decimal provisional, int count, int pending,
        DateTimeOffset? lastEventAt)
    {
        // Only Partner agencies get the franchise label and can be flagged BelowWarning, and only
        // when the wallet counts as enabled. For example, a balance of 900,000 against a threshold
        // of 1,000,000 sets the flag.
        var isPartner = a.AgencyType == AgencyType.Partner;
        // A wallet counts as enabled only when it exists, is Active and has EnabledAt set.
        // Otherwise EnabledAt and EnabledByUserName are reported as null, even if the wallet row
        // holds them.
        var enabled = w is not null
            && w.Status == FranchiseWalletStatus.Active
            && w.EnabledAt is not null;
        return new FranchiseWalletListItem
        {
            AgencyId        = a.Id,
            AgencyCode      = a.Code ?? string.Empty,
            AgencyName      = a.Name ?? string.Empty,
            IsActive        = a.Status == AgencyStatus.Active,
            WalletId        = w?.Id,
            Balance         = balance,
            ProvisionalTotal = provisional,
            EntryCount      = count,
            PendingAdjustmentCount = pending,
            LastEventAt     = lastEventAt,
            AgencyType      = (int)a.AgencyType,
            AgencyTypeName  = isPartner ? "Bưu cục nhượng quyền" : "Chi nhánh Norvik",
            EnabledAt       = enabled ? w!.EnabledAt : null,
            EnabledByUserName = enabled ? w!.EnabledByUserName : null,
            MinBalance      = w?.MinBalance,
            WarningThreshold = w?.WarningThreshold,
            WithdrawMin     = w?.WithdrawMin,
            WithdrawPerDay  = w?.WithdrawPerDay,
            HoldAmount      = w?.HoldAmount,
            BlockOutbound   = w?.BlockOutbound == true,
            BankAccountNo   = w?.BankAccountNo,
            BankName        = w?.BankName,
            BankHolder      = w?.BankHolder,
            VirtualAccountNo = w?.VirtualAccountNo,
            BelowWarning    = isPartner && enabled && balance < w!.WarningThreshold,
        };
    }

    /// <summary>
    /// Builds one row per visible agency, including agencies without a wallet or without entries.
    /// </summary>
    public async Task<InternalPriceResult<List<FranchiseWalletListItem>>> ListWalletsAsync(InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanManage && access.Agencies.Count == 0)
        {
            return InternalPriceResult<List<FranchiseWalletListItem>>.Forbidden("Không có Ví trong phạm vi của bạn.");
        }

        // Every wallet is loaded regardless of scope. ToDictionary throws if two wallets share an
        // AgencyId, so this relies on one wallet per agency.
        var wallets = await _walletRepo.Query().AsNoTracking().ToListAsync();
        var walletByAgency = wallets.ToDictionary(w => w.AgencyId);

        // For managers without a pinned agency, this runs a synchronous query for every agency id.
        // The resulting id list then drives all the per-agency queries below.
        var visibleAgencyIds = access.SingleAgencyId is { } scoped
            ? new List<int> { scoped }
            : access.CanManage
                ? _agencyRepo.Query().AsNoTracking().Select(a => a.Id).ToList()
                : access.Agencies.Keys.ToList();

        var agencies = await _agencyRepo.Query().AsNoTracking()
            .Where(a => visibleAgencyIds.Contains(a.Id))
            .OrderBy(a => a.Id).ToListAsync();

        // Số dư: cộng dồn Amount của các dòng Active.
        var activeTotals = await _entryRepo.Query()
            .Where(e => e.Status == EntryStatus.Active && visibleAgencyIds.Contains(e.AgencyId))
            .GroupBy(e => e.AgencyId)
            .Select(g => new
            {
                AgencyId      = g.Key,
                Balance       = g.Sum(e => e.Amount),
                Count         = g.Count(),
                LastEventAt   = g.Max(e => e.EventAt),
            })
            .ToListAsync();
        // Agencies with no Active entries are absent here and get a balance of 0, a count of 0 and
        // a null LastEventAt in the result.
        var activeByAgency = activeTotals.ToDictionary(
            x => x.AgencyId,
            x => new { x.Balance, x.Count, x.LastEventAt });

        // Tiền chờ duyệt: cộng dồn Amount của các dòng chờ xử lý, như summary.
        var provisionalByAgency = await _entryRepo.Query()
            .Where(CountsProvisional).Where(e => visibleAgencyIds.Contains(e.AgencyId))
            .GroupBy(e => e.AgencyId)
            .Select(g => new { AgencyId = g.Key, Total = g.Sum(e => e.Amount) })
            .ToDictionaryAsync(x => x.AgencyId, x => x.Total);

        // Counts unresolved ledger issues per agency; issues with no agency are excluded.
        var pendingCountByAgency = await _issueRepo.Query()
            .Where(i => !i.IsResolved && i.AgencyId != null && visibleAgencyIds.Contains(i.AgencyId.Value))
            .GroupBy(i => i.AgencyId!.Value)
            .Select(g => new { AgencyId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.AgencyId, x => x.Count);

        var result = agencies.Select(a =>
        {
            // TryGetValue leaves the missing values at their defaults: a null wallet, 0 for
            // provisional and 0 for pending.
            walletByAgency.TryGetValue(a.Id, out var wallet);
            activeByAgency.TryGetValue(a.Id, out var totals);
            provisionalByAgency.TryGetValue(a.Id, out var provisional);
            pendingCountByAgency.TryGetValue(a.Id, out var pendingCount);
            // Rows keep the agency id order set by the agencies query.
            return ToListItem(
                a,
                wallet,
                totals?.Balance ?? 0m,
                provisional,
                totals?.Count ?? 0,
                pendingCount,
                totals?.LastEventAt);
        }).ToList();

        return InternalPriceResult<List<FranchiseWalletListItem>>.Ok(result);
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims anything else, so "  ABC " becomes
    /// "ABC".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Lịch sử thay đổi cấu hình Ví — mới nhất trước.
    public async Task<InternalPriceResult<List<FranchiseWalletConfigChangeItem>>> ListWalletConfigChangesAsync(int agencyId, InternalPriceActor actor)
    {
        // Reading configuration history requires the config flag; agency scope is not checked
        // here.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanConfig)
        {
            return InternalPriceResult<List<FranchiseWalletConfigChangeItem>>.Forbidden("Cần quyền cấu hình Ví bưu cục (FranchiseWallet.Config).");
        }
        // Without a config-change repository, the history is an empty list rather than an error.
        if (_configChangeRepo is null)
        {
            return InternalPriceResult<List<FranchiseWalletConfigChangeItem>>.Ok(new List<FranchiseWalletConfigChangeItem>());
        }

        // Only the 200 most recent changes are returned, with Id breaking ties between changes
        // that have the same ChangedAt.
        var changes = await _configChangeRepo.Query().AsNoTracking()
            .Where(c => c.AgencyId == agencyId)
            .OrderByDescending(c => c.ChangedAt)
            .ThenByDescending(c => c.Id)
            .Take(MaxPageSize)
            .ToListAsync();

        // The Changes text is passed through unchanged.
        return InternalPriceResult<List<FranchiseWalletConfigChangeItem>>.Ok(changes
            .Select(c => new FranchiseWalletConfigChangeItem
            {
                Id                = c.Id,
                ChangedAt         = c.ChangedAt,
                ChangedByUserName = c.ChangedByUserName,
                Changes           = c.Changes,
            })
            .ToList());
    }
}
