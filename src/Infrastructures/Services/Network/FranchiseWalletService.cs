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
    public const string DualApprovalThresholdKey = "FranchiseWallet.DualApprovalThreshold";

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
    private readonly Func<DateTimeOffset>                                 _clock;
    private readonly IRepository<FranchiseSettlement>                     _settlementRepo;
    private readonly IRepository<FranchiseWalletWithdrawal>               _withdrawalRepo;
    private readonly IRepository<FranchiseWalletConfigChange>             _configChangeRepo;
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    /// <summary>
    /// Ordinal comparison, so the codes match case-sensitively.
    /// </summary>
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
        // The clock can be injected for tests and defaults to the helper's current time.
        _clock          = clock ?? DateTimeHelper.CurrentTime;
        // These repositories are optional. Some readers guard against null, but enabling and
        // updating wallets use them directly.
        _settlementRepo = settlementRepo!;
        _withdrawalRepo = withdrawalRepo!;
        _configChangeRepo = configChangeRepo!;
    }

    // ----- phạm vi truy cập -----

    public async Task<FranchiseWalletAccess> GetAccessAsync(int userId)
    {
        var resolved = await _roleResolver.ResolveAsync(userId);
        return new FranchiseWalletAccess
        {
            IsAdmin   = resolved.IsAdmin,
            CanManage = resolved.IsAdmin || resolved.Permissions.Contains(Permissions.FranchiseWalletManage),
            AgencyId  = resolved.AgencyId,
            Flags     = WalletOwnerCapabilities.Resolve(resolved.Permissions, resolved.IsAdmin),
        };
    }

    /// <summary>
    /// A missing, blank, non-numeric or non-positive config value falls back to 5,000,000. Parsing
    /// uses the invariant culture, so "1,000,000" is read as 1000000.
    /// </summary>
    public async Task<decimal> DualApprovalThresholdAsync()
    {
        var raw = (await _appConfig.GetConfigValueAsync(DualApprovalThresholdKey)) ?? string.Empty;
        return decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed > 0m
            ? parsed
            : 5_000_000m;
    }

    // ----- đọc -----

    public async Task<FranchiseWalletEntrySearchResult> SearchEntriesAsync(SmartTableParam param, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // With no manage permission and no agencies, the caller gets 403 instead of an empty page.
        if (!access.CanManage && access.Agencies.Count == 0)
        {
            return new FranchiseWalletEntrySearchResult { Code = 403, Message = "Không có dữ liệu Ví trong phạm vi của bạn." };
        }

        var query = _entryRepo.Query();
        // A single-agency scope wins over CanManage. Managers without a single agency see
        // everything.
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
        // top of the scope filter.
        if (access.Search is { } search)
        {
            if (search.AgencyId is { } agencyId)
            {
                query = query.Where(e => e.AgencyId == agencyId);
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
                query = query.Where(e => e.EventTime >= fromDate);
            }
            if (search.ToDate is { } toDate)
            {
                query = query.Where(e => e.EventTime <= toDate);
            }
        }

        // Paging is clamped to 25 by default and 200 at most. Paging is forced on so
        // SmartTableSearch does not return the whole set.
        var paging = SmartTableParamHelper.ReadPaging(param, DefaultPageSize, MaxPageSize);
        param.Search ??= new SmartTableSearch();
        param.Search.IsEnablePaging = true;

        // Mặc định: sự kiện mới nhất trước.
        var result = query.SmartTableSearch(param,
            customRequest: q =>
            {
                // Id breaks ties between entries with equal EventTime, which keeps page boundaries
                // stable.
                q = q.OrderByDescending(e => e.EventTime).ThenByDescending(e => e.Id);
                q = q.Skip(paging.SkipCount).Take(paging.Take);
                return q;
            });
        var entries = await result.Data.ToListAsync();

        var items = await ToItemsAsync(entries, await DualApprovalThresholdAsync());

        // Đối khớp settlement cho dòng cash collect — một truy vấn cho cả trang.
        var settlementIds = items
            .Where(i => i.SettlementId.HasValue)
            .Select(i => i.SettlementId!.Value)
            .Distinct()
            .ToList();
        // Settlement codes for all rows on the page are fetched in one query. Unknown ids leave
        // the code unset.
        if (settlementIds.Count > 0 && _settlementRepo is not null)
        {
            var settlements = await _settlementRepo.Query()
                .Where(s => settlementIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Code })
                .ToDictionaryAsync(s => s.Id, s => s.Code);
            foreach (var item in items)
            {
                if (item.SettlementId.HasValue && settlements.TryGetValue(item.SettlementId.Value, out var code))
                {
                    item.SettlementCode = code;
                }
            }
        }

        // The SmartTable result is passed through, while Items carries the mapped rows with their
        // settlement codes.
        return new FranchiseWalletEntrySearchResult
        {
            Code           = 200,
            Message        =  "",
            Items           = items,
            SmartTableResult = result.Items,
        };
    }

    public async Task<InternalPriceResult<FranchiseWalletEntryItem>> GetEntryAsync(long id, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Existence is checked before access, so an id outside the caller's scope returns
        // Forbidden rather than NotFound.
        var entry = await _entryRepo.Query().FirstOrDefaultAsync(e => e.Id == id);
        if (entry is null)
        {
            return InternalPriceResult<FranchiseWalletEntryItem>.NotFound("Không tìm thấy dòng Ví.");
        }
        if (!access.CanAccessAgency(entry.AgencyId))
        {
            return InternalPriceResult<FranchiseWalletEntryItem>.Forbidden("Bưu cục chỉ xem được ví của chính mình.");
        }

        var items = await ToItemsAsync(new List<FranchiseWalletEntry> { entry }, await DualApprovalThresholdAsync());
        var item  = items.Single();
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
        var isPartner = a.AgencyType == AgencyType.Partner;
        // A wallet counts as enabled only when it is Active and has EnabledAt set. Enabled fields
        // are hidden otherwise.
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

    public async Task<InternalPriceResult<List<FranchiseWalletListItem>>> ListWalletsAsync(InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanManage && access.Agencies.Count == 0)
        {
            return InternalPriceResult<List<FranchiseWalletListItem>>.Forbidden("Không có Ví trong phạm vi của bạn.");
        }

        // All wallets are loaded regardless of scope. Only the entries for visible agencies are
        // read from the map.
        var wallets = await _walletRepo.Query().AsNoTracking().ToListAsync();
        var walletByAgency = wallets.ToDictionary(w => w.AgencyId);

        var visibleAgencyIds = access.SingleAgencyId is { } scoped
            ? new List<int> { scoped }
            : access.CanManage
                ? _agencyRepo.Query().AsNoTracking().Select(a => a.Id).ToList()
                : access.Agencies.Keys.ToList();

        var agencies = await _agencyRepo.Query().AsNoTracking()
            .Where(a => visibleAgencyIds.Contains(a.Id))
            .OrderBy(a => a.Id).ToListAsync();

        // Số dư: cộng dồn TotalAmount của các dòng Active.
        var activeTotals = await _entryRepo.Query()
            .Where(e => e.Status == EntryStatus.Active && visibleAgencyIds.Contains(e.AgencyId))
            .GroupBy(e => e.AgencyId)
            .Select(g => new
            {
                AgencyId      = g.Key,
                Balance       = g.Sum(e => e.TotalAmount),
                Count         = g.Count(),
                LastEventAt   = g.Max(e => e.EventTime),
            })
            .ToListAsync();
        var activeByAgency = activeTotals.ToDictionary(
            x => x.AgencyId,
            x => new { x.Balance, x.Count, x.LastEventAt });

        // This map is never filled, so ProvisionalTotal is always 0.
        var provisionalByAgency = new Dictionary<int, decimal>();

        var pendingCountByAgency = await _issueRepo.Query()
            .Where(i => i.Status == ProvisionalStatus.Pending && visibleAgencyIds.Contains(i.AgencyId))
            .GroupBy(i => i.AgencyId)
            .Select(g => new { AgencyId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.AgencyId, x => x.Count);

        var result = agencies.Select(a =>
        {
            walletByAgency.TryGetValue(a.Id, out var wallet);
            activeByAgency.TryGetValue(a.Id, out var totals);
            provisionalByAgency.TryGetValue(a.Id, out var provisional);
            pendingCountByAgency.TryGetValue(a.Id, out var pendingCount);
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

    // Admin bật Ví cho bưu cục. Bưu cục không có quyền/luồng này.
    public async Task<InternalPriceResult<FranchiseWalletEnabledItem>> EnableWalletAsync(FranchiseWalletEnableModel model, InternalPriceActor actor)
    {
        if (!actor.IsAdmin)
        {
            return InternalPriceResult<FranchiseWalletEnabledItem>.Forbidden("Chỉ Admin mới bật được Ví.");
        }
        var agency = await _agencyRepo.Query().FirstOrDefaultAsync(x => x.Id == model.AgencyId);
        if (agency is null)
        {
            return InternalPriceResult<FranchiseWalletEnabledItem>.NotFound("Không tìm thấy bưu cục.");
        }
        if (agency.AgencyType != AgencyType.Partner)
        {
            return InternalPriceResult<FranchiseWalletEnabledItem>.Fail("Chỉ bưu cục nhượng quyền mới có Ví nội bộ.");
        }
        // Resolving the actor to a user record supplies the name written to EnabledBy and Added
        // fields.
        if (await ResolveActorUserAsync(actor) is not { } adminUser)
        {
            return InternalPriceResult<FranchiseWalletEnabledItem>.Fail("Chức năng bật Ví tự động từ tài khoản Admin, không dành cho tài khoản bưu cục.");
        }
        // This pre-check does not stop two concurrent enables. The catch below handles the second
        // writer.
        if (await _walletRepo.Query().AnyAsync(x => x.AgencyId == model.AgencyId))
        {
            return InternalPriceResult<FranchiseWalletEnabledItem>.Conflict("Bưu cục này đã có Ví.");
        }

        var minBalance = model.MinBalance ?? FranchiseWalletRules.DefaultMinBalance;
        var warningThreshold = model.WarningThreshold ?? FranchiseWalletRules.DefaultWarningThreshold;
        var withdrawMin = model.WithdrawMin ?? FranchiseWalletRules.DefaultWithdrawMin;
        var withdrawPerDay = model.WithdrawPerDay ?? FranchiseWalletRules.DefaultWithdrawPerDay;
        var now = _clock();
        var endUserId = adminUser.Id;
        // AddedUserName is preferred. Name is used when it is blank.
        var endUserName = string.IsNullOrWhiteSpace(adminUser.AddedUserName) ? adminUser!.Name : adminUser.AddedUserName;

        async Task<(FranchiseWallet Wallet, int WalletId, int ConfigChangeId)> BuildAsync(CancellationToken transactionToken)
        {
            var setting = new FranchiseWallet
            {
                AgencyId           = model.AgencyId,
                Status             = FranchiseWalletStatus.Active,
                EnabledAt          = now,
                LastReconciledAt   = now,
                MinBalance         = minBalance,
                WarningThreshold   = warningThreshold,
                WithdrawMin        = withdrawMin,
                WithdrawPerDay     = withdrawPerDay,
                HoldAmount         = 0,
                BlockOutbound      = false,
                BankAccountNo      = Clean(model.BankAccountNo),
                BankName           = Clean(model.BankName),
                BankBranch         = Clean(model.BankBranch),
                BankHolder         = Clean(model.BankHolder),
                WithdrawNote       = Clean(model.WithdrawNote),
                EnabledByUserId    = endUserId,
                EnabledByUserName  = endUserName,
                AddedUserId        = endUserId,
                AddedUserName      = endUserName,
                AddedDate          = now,
            };
            // Audit tạo khởi điểm — cùng tham số bật, để biết cấu hình lần đầu là gì.
            var first = new FranchiseWalletConfigChange
            {
                AgencyId          = model.AgencyId,
                ChangedAt         = now,
                ChangedByUserId   = endUserId,
                ChangedByUserName = endUserName,
                Changes           = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["MinBalance"]       = minBalance,
                    ["WarningThreshold"] = warningThreshold,
                    ["WithdrawMin"]      = withdrawMin,
                    ["WithdrawPerDay"]   = withdrawPerDay,
                    ["BankAccountNo"]    = Clean(model.BankAccountNo),
                    ["BankName"]         = Clean(model.BankName),
                    ["BankBranch"]       = Clean(model.BankBranch),
                    ["BankHolder"]       = Clean(model.BankHolder),
                    ["WithdrawNote"]     = Clean(model.WithdrawNote),
                    ["Note"]             = "Bật Ví",
                }),
            };
            return await Lada.Framework.Infrastructures.Helpers.RepositoryTransactionHelper.RunInTransactionAsync(
                _walletRepo,
                async tok =>
                {
                    await _walletRepo.AddAsync(setting, tok);
                    // The wallet is saved before the audit row so that Id(setting) is available.
                    // The audit row is written in the same transaction, so a failure rolls back
                    // both.
                    await _walletRepo.UnitOfWork.SaveChangesAsync(tok);
                    first.AgencyId = model.AgencyId;
                    await _configChangeRepo.AddAsync(first, tok);
                    await _configChangeRepo.UnitOfWork.SaveChangesAsync(tok);
                    return (setting, Id(setting), Id(first));
                },
                _logger,
                "bật Ví bưu cục",
                transactionToken);
        }

        try
        {
            // Inside an outer transaction the work joins it. Otherwise a new transaction is
            // opened. BuildAsync also wraps its writes through RunInTransactionAsync.
            if (_walletRepo.UnitOfWork.HasActiveTransaction)
            {
                var built = await BuildAsync(default);
                return InternalPriceResult<FranchiseWalletEnabledItem>.Ok(new FranchiseWalletEnabledItem
                {
                    WalletId = built.WalletId,
                    AgencyId = model.AgencyId,
                    Status   = (int)FranchiseWalletStatus.Active,
                    ConfigChangeIds = new List<int> { built.ConfigChangeId },
                });
            }

            var result = await _walletRepo.UnitOfWork.ExecuteTransactionAsync(async token =>
            {
                var built = await BuildAsync(token);
                return InternalPriceResult<FranchiseWalletEnabledItem>.Ok(new FranchiseWalletEnabledItem
                {
                    WalletId = built.WalletId,
                    AgencyId = model.AgencyId,
                    Status   = (int)FranchiseWalletStatus.Active,
                    ConfigChangeIds = new List<int> { built.ConfigChangeId },
                });
            });

            _logger.LogInformation("Franchise wallet enabled: agency={AgencyId} by={UserId}",
                model.AgencyId, actor.UserId);
            return result;
        }
        catch (Exception ex)
        {
            // Every exception is reported as Conflict, not only unique-index violations on
            // AgencyId.
            _logger.LogError(ex, "Bật Ví thất bại: agency={AgencyId}", model.AgencyId);
            // Unique index trên AgencyId — tranh đua bật kép trả Conflict.
            return InternalPriceResult<FranchiseWalletEnabledItem>.Conflict("Bưu cục này đã có Ví (bật đồng thời).");
        }
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Giữ/Tùy chỉnh/Ngân hàng/Khóa hợp nhất vào một API: mọi field tùy chọn là
    // null-khi-bỏ-qua. Khóa ⇒ thông tin ngân hàng bắt buộc đủ. Mọi lưu thay đổi
    // ghi dấu vết đủ field + tên Admin thao tác.
    public async Task<InternalPriceResult<int>> UpdateWalletConfigAsync(int agencyId, FranchiseWalletConfigModel model, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanConfig)
        {
            return InternalPriceResult<int>.Forbidden("Cần quyền cấu hình Ví bưu cục (FranchiseWallet.Config).");
        }
        var wallet = await _walletRepo.Query().FirstOrDefaultAsync(x => x.AgencyId == agencyId);
        if (wallet is null)
        {
            return InternalPriceResult<int>.NotFound("Bưu cục này chưa có Ví — Admin bật Ví cho bưu cục trước.");
        }

        // Amount is normalized first, and the multiple-of-1,000 rule is checked on its absolute
        // value. So -3,000 passes and 2,500 fails.
        var amount = FranchiseAmountNormalizer.Normalize(model.Amount);
        var absAmount = Math.Abs(amount);
        if (absAmount % 1000 != 0)
        {
            return InternalPriceResult<int>.Fail("Số giữ phải là bội số 1,000đ.");
        }

        // The check compares against the concurrency token of the wallet as loaded. A mismatch
        // means the screen was built from an older state, so nothing is written.
        if (model.ConfigRevision != WalletConcurrencyToken(wallet))
        {
            return InternalPriceResult<int>.Conflict("Ví vừa thay đổi. Dữ liệu trên màn hình đã cũ, vui lòng tải lại rồi thử lại.");
        }

        var mutation = BuildConfigMutation(wallet, model);
        if (mutation is null)
        {
            return InternalPriceResult<int>.Fail("Chưa nhập thay đổi nào cho Ví.");
        }
        if (mutation.Error is not null)
        {
            return InternalPriceResult<int>.Fail(mutation.Error);
        }
        // This reads the bank fields as stored on the wallet before the mutation is applied. Bank
        // values sent in the same request do not count toward this check.
        var nextBankComplete = !string.IsNullOrWhiteSpace(wallet.BankAccountNo)
            && !string.IsNullOrWhiteSpace(wallet.BankName)
            && !string.IsNullOrWhiteSpace(wallet.BankBranch)
            && !string.IsNullOrWhiteSpace(wallet.BankHolder);
        if (model.BlockOutbound == true && !nextBankComplete)
        {
            return InternalPriceResult<int>.Fail(
                "Khóa Ví cần số, tên ngân hàng, chi nhánh, chủ tài khoản đủ 4 trường để rút tiền hoàn tất được.");
        }
        if (await ResolveActorUserAsync(actor) is not { } adminUser)
        {
            return InternalPriceResult<int>.Fail("Chức năng thao tác với Ví chỉ dành cho Admin.");
        }

        var now = _clock();
        var endUserId = adminUser.Id;
        var endUserName = string.IsNullOrWhiteSpace(adminUser.AddedUserName) ? adminUser!.Name : adminUser.AddedUserName;
        // LastReconciledAt is stamped even when no field changed, so a save with nothing applied
        // still persists this timestamp.
        wallet.LastReconciledAt = now;
        if (mutation.ChangedFields.Count > 0)
        {
            // One ledger entry is posted per save, with SourceDocumentId set to the single field
            // name or "multiple". Gross is the absolute hold delta, which is 0 when only limits or
            // bank details change.
            var ledger = await _ledger.PostEntryAsync(new PostLedgerEntryInput
            {
                EventTime = now,
                PostedAt = now,
                EventSource = FranchiseLedgerEventSources.WalletConfigChange,
                SourceDocumentId = mutation.ChangedFields.Count == 1 ? mutation.ChangedFields[0] : "multiple",
                ReferenceType = FranchiseLedgerReferenceTypes.Ledger,
                ReferenceCode = "FranchiseWallet.Config",
                Narrative = $"Thay đổi Ví: {string.Join(", ", mutation.ChangedFields)}",
                Rule = FranchiseLedgerPostingRule.WalletConfigChange,
                Amounts = new FranchiseLedgerAmounts { Gross = absAmount },
                AgencyId = agencyId,
                RefType = FranchiseLedgerRefTypes.FranchiseWallet,
                RefId = Id(wallet),
                AddedUserId = endUserId,
                AddedUserName = endUserName,
            });
            var change = new FranchiseWalletConfigChange
            {
                AgencyId = agencyId,
                ChangedAt = now,
                ChangedByUserId = endUserId,
                ChangedByUserName = endUserName,
                FranchiseLedgerEntryId = ledger.EntryId != 0 ? ledger.EntryId : null,
                Changes = System.Text.Json.JsonSerializer.Serialize(mutation.Changes),
                AddedUserId = endUserId,
                AddedUserName = endUserName,
            };
            bool FieldIsChanged(string field)
            {
                return field switch
                {
                    "MinBalance" => mutation.MinBalanceChanged,
                    "WarningThreshold" => mutation.WarningThresholdChanged,
                    "WithdrawMin" => mutation.WithdrawMinChanged,
                    "WithdrawPerDay" => mutation.WithdrawPerDayChanged,
                    "HoldAmount" => mutation.HoldAmountChanged,
                    "BlockOutbound" => mutation.BlockOutboundChanged,
                    "BankAccountNo" => mutation.BankAccountChanged,
                    "BankName" => mutation.BankNameChanged,
                    "BankBranch" => mutation.BankBranchChanged,
                    "BankHolder" => mutation.BankHolderChanged,
                    "WithdrawNote" => mutation.WithdrawNoteChanged,
                    _ => false,
                };
            }
            // FieldIsChanged acts as a second filter, so only field names known to the switch
            // reach ApplyConfigChangeAsync.
            foreach (var changedField in mutation.ChangedFields)
            {
                if (!FieldIsChanged(changedField)) continue;
                await ApplyConfigChangeAsync(wallet, changedField, mutation, endUserId, endUserName);
            }
            // The wallet is saved before the audit row is added. The ledger post, the wallet save
            // and the audit save are separate calls with no shared transaction in this method.
            await _walletRepo.UnitOfWork.SaveChangesAsync();
            await _configChangeRepo.AddAsync(change);
            await _configChangeRepo.UnitOfWork.SaveChangesAsync();
        }
        else
        {
            await _walletRepo.UnitOfWork.SaveChangesAsync();
        }
        return InternalPriceResult<int>.Ok(Id(wallet));
    }

    // Lịch sử thay đổi cấu hình Ví — mới nhất trước.
    public async Task<InternalPriceResult<List<FranchiseWalletConfigChangeItem>>> ListWalletConfigChangesAsync(int agencyId, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanConfig)
        {
            return InternalPriceResult<List<FranchiseWalletConfigChangeItem>>.Forbidden("Cần quyền cấu hình Ví bưu cục (FranchiseWallet.Config).");
        }
        // Without a config-change repository the history is simply empty.
        if (_configChangeRepo is null)
        {
            return InternalPriceResult<List<FranchiseWalletConfigChangeItem>>.Ok(new List<FranchiseWalletConfigChangeItem>());
        }

        var changes = await _configChangeRepo.Query().AsNoTracking()
            .Where(c => c.AgencyId == agencyId)
            .OrderByDescending(c => c.ChangedAt)
            .ThenByDescending(c => c.Id)
            .Take(MaxPageSize)
            .ToListAsync();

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

    /// <summary>
    /// The result of the comparison: per-field changed flags, the requested values, and an optional
    /// validation error.
    /// </summary>
    private sealed class ConfigMutation
    {
        public required List<string> ChangedFields { get; init; }
        public required Dictionary<string, object?> Changes { get; init; }
        public string? Error { get; init; }
        public bool MinBalanceChanged { get; init; }
        public bool WarningThresholdChanged { get; init; }
        public bool WithdrawMinChanged { get; init; }
        public bool WithdrawPerDayChanged { get; init; }
        public bool HoldAmountChanged { get; init; }
        public bool BlockOutboundChanged { get; init; }
        public bool BankAccountChanged { get; init; }
        public bool BankNameChanged { get; init; }
        public bool BankBranchChanged { get; init; }
        public bool BankHolderChanged { get; init; }
        public bool WithdrawNoteChanged { get; init; }
        public decimal? MinBalance { get; init; }
        public decimal? WarningThreshold { get; init; }
        public decimal? WithdrawMin { get; init; }
        public decimal? WithdrawPerDay { get; init; }
        public decimal? HoldAmount { get; init; }
        public bool? BlockOutbound { get; init; }
        public string? BankAccountNo { get; init; }
        public string? BankName { get; init; }
        public string? BankBranch { get; init; }
        public string? BankHolder { get; init; }
        public string? WithdrawNote { get; init; }
    }

    /// <summary>
    /// Holds account number, bank name and holder, and can only be built when all three are
    /// non-blank. Branch is checked separately by the caller.
    /// </summary>
    private sealed class BankTriple
    {
        public static BankTriple? TryCreate(string? no, string? name, string? holder) =>
            string.IsNullOrWhiteSpace(no) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(holder)
                ? null
                : new BankTriple(no!, name!, holder!);

        private BankTriple(string no, string name, string holder)
        {
            No = no;
            Name = name;
            Holder = holder;
        }

        public string No { get; }
        public string Name { get; }
        public string Holder { get; }
    }

    /// <summary>
    /// Compares the request with the stored wallet and builds the list of changed fields plus an
    /// old/new JSON diff. Null in the model means "leave as is". No change is applied here.
    /// </summary>
    private static ConfigMutation? BuildConfigMutation(FranchiseWallet wallet, FranchiseWalletConfigModel model)
    {
        var changedFields = new List<string>();
        var changes = new Dictionary<string, object?>();
        decimal? minB = model.MinBalance;
        decimal? warnT = model.WarningThreshold;
        decimal? wMin = model.WithdrawMin;
        decimal? pDay = model.WithdrawPerDay;
        // A limit counts as changed only when it is sent and differs from the stored value.
        // Re-sending the same value produces no audit entry.
        bool minBalanceChanged = minB.HasValue && minB.Value != wallet.MinBalance;
        bool warningThresholdChanged = warnT.HasValue && warnT.Value != wallet.WarningThreshold;
        bool withdrawMinChanged = wMin.HasValue && wMin.Value != wallet.WithdrawMin;
        bool withdrawPerDayChanged = pDay.HasValue && pDay.Value != wallet.WithdrawPerDay;
        if (minBalanceChanged)
        {
            changedFields.Add("MinBalance"); changes["MinBalance"] = new { old = wallet.MinBalance, @new = minB };
        }
        if (warningThresholdChanged)
        {
            changedFields.Add("WarningThreshold"); changes["WarningThreshold"] = new { old = wallet.WarningThreshold, @new = warnT };
        }
        if (withdrawMinChanged)
        {
            changedFields.Add("WithdrawMin"); changes["WithdrawMin"] = new { old = wallet.WithdrawMin, @new = wMin };
        }
        if (withdrawPerDayChanged)
        {
            changedFields.Add("WithdrawPerDay"); changes["WithdrawPerDay"] = new { old = wallet.WithdrawPerDay, @new = pDay };
        }
        // Giữ / bỏ giữ: cộng thêm vào Tạm giữ hiện tại, không đặt tuyệt đối.
        bool holdAmountChanged = model.Amount.HasValue && model.Amount.Value != 0;
        if (holdAmountChanged)
        {
            changedFields.Add("HoldAmount");
            changes["HoldAmount"] = new
            {
                old = wallet.HoldAmount,
                @new = wallet.HoldAmount + model.Amount!.Value,
                sign = model.Amount.Value > 0 ? "+add" : "-release",
                delta = model.Amount.Value,
            };
        }
        bool blockOutboundChanged = model.BlockOutbound.HasValue && model.BlockOutbound.Value != wallet.BlockOutbound;
        if (blockOutboundChanged)
        {
            changedFields.Add("BlockOutbound"); changes["BlockOutbound"] = new { old = wallet.BlockOutbound, @new = model.BlockOutbound };
        }
        bool bankAccountChanged = model.BankAccountNo is not null && model.BankAccountNo != wallet.BankAccountNo;
        bool bankNameChanged = model.BankName is not null && model.BankName != wallet.BankName;
        bool bankBranchChanged = model.BankBranch is not null && model.BankBranch != wallet.BankBranch;
        bool bankHolderChanged = model.BankHolder is not null && model.BankHolder != wallet.BankHolder;
        // The second clause repeats what the first one already implies, since each *Changed flag
        // requires its model value to be non-null.
        bool bankChanged = (bankAccountChanged || bankNameChanged || bankBranchChanged || bankHolderChanged)
            && (model.BankAccountNo is not null || model.BankName is not null || model.BankBranch is not null || model.BankHolder is not null);
        if (bankChanged)
        {
            var nextNo = model.BankAccountNo ?? wallet.BankAccountNo;
            var nextName = model.BankName ?? wallet.BankName;
            var nextBranch = model.BankBranch ?? wallet.BankBranch;
            var nextHolder = model.BankHolder ?? wallet.BankHolder;
            // Completeness is judged on the merged values, meaning the request value or else the
            // stored one. Blank or whitespace in any of the four fields rejects the whole
            // mutation.
            if (BankTriple.TryCreate(nextNo, nextName, nextHolder) is null || string.IsNullOrWhiteSpace(nextBranch))
            {
                // On error the partial lists are returned together with Error. The caller checks
                // Error before using anything else.
                return new ConfigMutation
                {
                    ChangedFields = changedFields,
                    Changes = changes,
                    Error = "Cần đủ số, tên ngân hàng, chi nhánh, chủ tài khoản.",
                };
            }
            // When the wallet is being locked, the account number, bank name and holder must all
            // be newly set in this same request. Keeping any of the existing values is rejected.
            if (model.BlockOutbound == true && (!bankAccountChanged || !bankNameChanged || !bankHolderChanged))
            {
                return new ConfigMutation
                {
                    ChangedFields = changedFields,
                    Changes = changes,
                    Error = "Khóa Ví cần đặt lại đủ số, tên ngân hàng, chi nhánh, chủ tài khoản.",
                };
            }
            if (bankAccountChanged)
            {
                changedFields.Add("BankAccountNo");
                changes["BankAccountNo"] = new { old = wallet.BankAccountNo, @new = model.BankAccountNo };
            }
            if (bankNameChanged)
            {
                changedFields.Add("BankName");
                changes["BankName"] = new { old = wallet.BankName, @new = model.BankName };
            }
            if (bankBranchChanged)
            {
                changedFields.Add("BankBranch");
                changes["BankBranch"] = new { old = wallet.BankBranch, @new = model.BankBranch };
            }
            if (bankHolderChanged)
            {
                changedFields.Add("BankHolder");
                changes["BankHolder"] = new { old = wallet.BankHolder, @new = model.BankHolder };
            }
        }
        bool withdrawNoteChanged = model.WithdrawNote is not null && model.WithdrawNote != wallet.WithdrawNote;
        if (withdrawNoteChanged)
        {
            changedFields.Add("WithdrawNote");
            changes["WithdrawNote"] = new { old = wallet.WithdrawNote, @new = model.WithdrawNote };
        }
        // Returning null means no effective change, which the caller reports as "nothing entered".
        if (changedFields.Count == 0)
        {
            return null;
        }
        return new ConfigMutation
        {
            ChangedFields = changedFields,
            Changes = changes,
            MinBalanceChanged = minBalanceChanged,
            WarningThresholdChanged = warningThresholdChanged,
            WithdrawMinChanged = withdrawMinChanged,
            WithdrawPerDayChanged = withdrawPerDayChanged,
            HoldAmountChanged = holdAmountChanged,
            BlockOutboundChanged = blockOutboundChanged,
            BankAccountChanged = bankAccountChanged,
            BankNameChanged = bankNameChanged,
            BankBranchChanged = bankBranchChanged,
            BankHolderChanged = bankHolderChanged,
            WithdrawNoteChanged = withdrawNoteChanged,
            MinBalance = minB,
            WarningThreshold = warnT,
            WithdrawMin = wMin,
            WithdrawPerDay = pDay,
            HoldAmount = model.Amount,
            BlockOutbound = model.BlockOutbound,
            BankAccountNo = model.BankAccountNo,
            BankName = model.BankName,
            BankBranch = model.BankBranch,
            BankHolder = model.BankHolder,
            WithdrawNote = model.WithdrawNote,
        };
    }

    private async Task ApplyConfigChangeAsync(
        FranchiseWallet wallet, string changedField, ConfigMutation mutation,
        int endUserId, string endUserName)
    {
        switch (changedField)
        {
            case "MinBalance": wallet.MinBalance = mutation.MinBalance!.Value; break;
            case "WarningThreshold": wallet.WarningThreshold = mutation.WarningThreshold!.Value; break;
            case "WithdrawMin": wallet.WithdrawMin = mutation.WithdrawMin!.Value; break;
            case "WithdrawPerDay": wallet.WithdrawPerDay = mutation.WithdrawPerDay!.Value; break;
            // HoldAmount is a delta added to the current hold, not an absolute value. A hold of
            // 2,000,000 with Amount -500,000 becomes 1,500,000.
            case "HoldAmount": wallet.HoldAmount += mutation.HoldAmount ?? 0; break;
            case "BlockOutbound": wallet.BlockOutbound = mutation.BlockOutbound!.Value; break;
            case "BankAccountNo": wallet.BankAccountNo = mutation.BankAccountNo; break;
            case "BankName": wallet.BankName = mutation.BankName; break;
            case "BankBranch": wallet.BankBranch = mutation.BankBranch; break;
            case "BankHolder": wallet.BankHolder = mutation.BankHolder; break;
            case "WithdrawNote": wallet.WithdrawNote = mutation.WithdrawNote; break;
        }
        wallet.LastReconciledAt = _clock();
        if (changedField is "BankAccountNo" or "BankName" or "BankBranch" or "BankHolder")
        {
            // Any change to a bank field clears BlockOutbound again. This also overrides a
            // BlockOutbound=true applied earlier in the same save, because ApplyConfigChangeAsync
            // runs field by field in ChangedFields order and the bank fields come after
            // BlockOutbound.
            wallet.BlockOutbound = false;
        }
    }
}
