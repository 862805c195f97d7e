/*
 * Serves the franchise portal's access codes to staff through a paged search and a detail view,
 * and each of these first narrows the codes to those the calling actor may see. ScopedAsync gets
 * the actor's roles and passes the code and lead queries to
 * FranchisePortalNavPermissions.ApplyScope. Every code lookup here starts from that scoped query,
 * so a code outside the scope gives the same result as a missing one. Both views build their items
 * with Fill and then add a price summary taken from the ordered package tiers. Codes are stored
 * protected, and only the detail view unprotects one, showing it only when it is well formed.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// CRUD + phân phối + tra cứu truy cập của mã portal nhượng quyền. Mọi đọc đều
/// lọc SCOPE theo <see cref="FranchisePortalActor"/>.
/// </summary>
public partial class FranchisePortalAccessCodeService(
    IRepository<FranchisePortalAccessCode> repository,
    IFranchisePortalAccessCodeStore store,
    IRepository<FranchisePortalAccessSection> accessSectionRepository,
    IRepository<FranchisePortalAccessHistory> historyRepository,
    IRepository<FranchisePortalAccessPriceItem> priceItemRepository,
    IRepository<FranchisePackageTier> tierRepository,
    IRepository<FranchisePriceVersion> priceVersionRepository,
    IRepository<FranchisePriceLine> priceLineRepository,
    IRepository<Location> locationRepository,
    IRepository<FranchisePortalSection> sectionRepository,
    IRepository<FranchiseLead> leadRepository,
    IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository,
    IUserRoleResolver roleResolver,
    ISecretProtector secretProtector,
    IFranchisePortalCodeHasher codeHasher,
    IAppConfigService appConfigService,
    LadaDbContext dbContext) : IFranchisePortalAccessCodeService
{
    /// <summary>Khoá cấu hình số ngày hết hạn mã.</summary>
    public const string CodeDaysConfigKey = "FranchisePortal.CodeDays";

    /// <summary>
    /// When the request gives no page size or one that is not positive, 20 is used; a larger
    /// request is capped at 200.
    /// </summary>
    private const int DefaultPageSize = 20;
    private const int MaxPageSize = 200;

    /// <summary>Tối đa 365 ngày mỗi mã.</summary>
    private const int MaxCodeDays = 365;

    private const int MinNameLength = 2;
    private const int MaxNameLength = 256;
    private const int MaxNoteLength = 1000;
    private const int MaxReasonLength = 500;

    private const int MaxProvinceCodes = 63;

    private const int MaxProvinceCodesLength = 512;

    private const int MaxHistoryRows = 500;

    /// <summary>Kích thước mẫu "Truy cập gần đây" trong chi tiết mã.</summary>
    private const int RecentHistoryRows = 20;

    private const string NotFoundMessage = "Không tìm thấy mã truy cập.";
    private const string LeadNotFoundMessage = "Không tìm thấy đăng ký nhượng quyền này trong các đăng ký bạn được xem.";
    private const string RevokedMessage = "Mã đã thu hồi — hãy tạo mã mới cho khách.";
    private const string ChangedMessage = "Mã vừa được người khác thay đổi — tải lại rồi thử lại.";
    private const string MissingKeyMessage = "Máy chủ chưa cấu hình khoá mã hoá (Security:SecretKey) — chưa tạo được mã truy cập.";

    private readonly IRepository<FranchisePortalAccessCode> _repository = repository;
    private readonly IFranchisePortalAccessCodeStore _store = store;
    private readonly IRepository<FranchisePortalAccessSection> _accessSectionRepository = accessSectionRepository;
    private readonly IRepository<FranchisePortalAccessHistory> _historyRepository = historyRepository;
    private readonly IRepository<FranchisePortalAccessPriceItem> _priceItemRepository = priceItemRepository;
    private readonly IRepository<FranchisePackageTier> _tierRepository = tierRepository;
    private readonly IRepository<FranchisePriceVersion> _priceVersionRepository = priceVersionRepository;
    private readonly IRepository<FranchisePriceLine> _priceLineRepository = priceLineRepository;
    private readonly IRepository<Location> _locationRepository = locationRepository;
    private readonly IRepository<FranchisePortalSection> _sectionRepository = sectionRepository;
    private readonly IRepository<FranchiseLead> _leadRepository = leadRepository;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository = userRepository;
    private readonly IUserRoleResolver _roleResolver = roleResolver;
    private readonly ISecretProtector _secretProtector = secretProtector;
    private readonly IFranchisePortalCodeHasher _codeHasher = codeHasher;
    private readonly IAppConfigService _appConfigService = appConfigService;
    private readonly LadaDbContext _dbContext = dbContext;

    /// <summary>
    /// Builds the scoped query without running it, and only the roles lookup is awaited, so callers
    /// can still add filters, sorting and paging to the query.
    /// </summary>
    private async Task<IQueryable<FranchisePortalAccessCode>> ScopedAsync(FranchisePortalActor actor)
    {
        var codes = _repository.Query();
        var leads = _leadRepository.Query();
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        return FranchisePortalNavPermissions.ApplyScope(codes, leads, roles, actor.UserId);
    }

    /// <summary>
    /// Does an untracked lookup by id and returns null both when the code does not exist and when
    /// the actor's scope hides it.
    /// </summary>
    private async Task<FranchisePortalAccessCode?> FindScopedAsync(int id, FranchisePortalActor actor)
    {
        return await (await ScopedAsync(actor)).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<SmartTableResult<FranchisePortalAccessCodeItem>> SearchAsync(SmartTableParam param, FranchisePortalActor actor)
    {
        // Takes one timestamp for the whole request, so the filter and every row's Fill compare
        // against the same instant.
        var now = DateTimeHelper.CurrentTime();
        var filter = FranchisePortalAccessCodeSearchFilter.From(param);

        // Passes the MinWards of the first ordered tier to the filter, or null when there are no
        // tiers.
        var query = filter.Apply(
            await ScopedAsync(actor),
            now,
            _codeHasher,
            _priceItemRepository.Query(),
            (await ReadTiersAsync()).FirstOrDefault()?.MinWards);

        // For example, a PageSize of 500 becomes 200, and a PageSize of 0 or a missing one becomes
        // 20.
        var pageSize = param?.Pagination?.PageSize is > 0 and var size ? Math.Min(size, MaxPageSize) : DefaultPageSize;
        // A missing page index, or one below 1, becomes 1, and very large indexes are held under a
        // fixed upper bound.
        var page = Math.Clamp(param?.Pagination?.PageIndex ?? 1, 1, 10_737_418);

        // The total is counted on the filtered query before sorting and paging, so it covers every
        // match and not just this page.
        var total = await query.CountAsync();
        // For example, page 3 with a size of 20 gives a start of 40, so the page holds rows 41 to
        // 60.
        var start = (page - 1) * pageSize;
        var rows = await FranchisePortalAccessCodeSearchFilter.Sort(query, param).AsNoTracking().Skip(start).Take(pageSize).ToListAsync();
        // Loads the active section ids once and uses them for two things: limiting each code's
        // unlocked count and the total passed to Fill. Inactive sections therefore never count on
        // either side.
        var activeSectionIds = await _sectionRepository.Query().Where(s => s.IsActive).Select(s => s.Id).ToListAsync();

        var ids = rows.Select(x => x.Id).ToList();
        // An empty page skips this query. Otherwise it returns one AccessCodeId for each unlocked
        // active section, and these are grouped below into counts, so [5, 5, 9] becomes {5: 2, 9:
        // 1}.
        var unlockedCounts = ids.Count == 0
            ? []
            : await _accessSectionRepository.Query()
                .Where(a => ids.Contains(a.AccessCodeId) && activeSectionIds.Contains(a.SectionId))
                .Select(a => a.AccessCodeId)
                .ToListAsync();
        var unlockedByCode = unlockedCounts.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var priceByCode = await ReadPriceSummariesAsync(ids);

        // For example, a total of 41 with a size of 20 gives 3 pages, and page 3 then reports From
        // 41 and To min(60, 41) = 41.
        var numberOfPages = (int)Math.Ceiling(total / (double)pageSize);
        return new SmartTableResult<FranchisePortalAccessCodeItem>
        {
            Items = rows.Select(x => ApplyPriceSummary(Fill(new FranchisePortalAccessCodeItem(), x, now, unlockedByCode.GetValueOrDefault(x.Id), activeSectionIds.Count), priceByCode.GetValueOrDefault(x.Id))).ToList(),
            TotalRecord = total,
            NumberOfPages = numberOfPages,
            From = total == 0 ? 0 : start + 1,
            To = Math.Min(start + pageSize, total),
            LastPage = numberOfPages,
        };
    }

    /// <summary>
    /// Returns null when the code does not exist or lies outside the actor's scope, so callers
    /// cannot tell the two cases apart.
    /// </summary>
    public async Task<FranchisePortalAccessCodeDetailItem?> GetByIdAsync(int id, FranchisePortalActor actor)
    {
        var accessCode = await (await ScopedAsync(actor)).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (accessCode is null)
        {
            return null;
        }

        var now = DateTimeHelper.CurrentTime();
        // Lists every section, inactive ones included, in SortOrder order with Id breaking ties,
        // so each one shows its unlocked state. Only active sections count toward the totals
        // passed to Fill.
        var sections = await _sectionRepository.Query().AsNoTracking().OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToListAsync();
        var unlocked = await _accessSectionRepository.Query().AsNoTracking().Where(a => a.AccessCodeId == accessCode.Id).ToListAsync();
        // Keeps only the newest 20 history rows, newest first, with Id breaking ties between rows
        // that share a CreatedTime.
        var history = await _historyRepository.Query().AsNoTracking()
            .Where(h => h.AccessCodeId == accessCode.Id)
            .OrderByDescending(h => h.CreatedTime).ThenByDescending(h => h.Id)
            .Take(RecentHistoryRows)
            .ToListAsync();

        var sectionItems = sections.Select(s =>
        {
            // A section without an access row for this code is shown as locked, with a null unlock
            // time and a null user name.
            var access = unlocked.FirstOrDefault(a => a.SectionId == s.Id);
            return new FranchisePortalAccessSectionItem
            {
                SectionId = s.Id,
                Code = s.Code,
                Title = s.Title,
                IconKey = s.IconKey,
                SortOrder = s.SortOrder,
                IsActive = s.IsActive,
                IsDataSection = FranchisePortalSectionRules.IsDataSection(s.Kind),
                Unlocked = access is not null,
                UnlockedAt = access?.UnlockedAt,
                UnlockedByUserName = access?.UnlockedByUserName,
            };
        }).ToList();

        var item = Fill(new FranchisePortalAccessCodeDetailItem(), accessCode, now,
            sectionItems.Count(s => s.IsActive && s.Unlocked), sectionItems.Count(s => s.IsActive));

        // When the unprotected value is not well formed, Code is set to an empty string rather
        // than the raw value.
        var code = _secretProtector.Unprotect(accessCode.CodeProtected);
        item.Code = FranchisePortalAccessRules.IsWellFormed(code) ? FranchisePortalAccessRules.Format(code) : string.Empty;
        item.Sections = sectionItems;

        item.RecentHistory = history.Select(ToHistoryItem).ToList();

        // Bậc gói + phạm vi giá theo mã.
        var tiers = await ReadTiersAsync();
        // A null price scope leads to a null summary below, and in that case no tier is looked up.
        item.PriceScope = await ReadPriceScopeAsync(accessCode.Id, tiers);
        // TierFor places the scope's ward count against the ordered tiers, and Summarize turns
        // that fit into the summary text together with the province name.
        ApplyPriceSummary(item, item.PriceScope is null
            ? null
            : Summarize(FranchisePackageTierRules.TierFor(tiers, item.PriceScope.Wards.Count), item.PriceScope.ProvinceName));
        return item;
    }

    /// <summary>Bậc gói sắp theo ngưỡng.</summary>
    private async Task<List<FranchisePackageTier>> ReadTiersAsync()
    {
        var tiers = await _tierRepository.Query().AsNoTracking().ToListAsync();
        return FranchisePackageTierRules.Ordered(tiers);
    }

    /// <summary>
    /// BelowMin marks the summary "below" with a "not enough for a package" suffix. Matched and
    /// AboveMax add the matched tier's name. Any other fit shows only the ward count. For example, 12 wards
    /// AboveMax gives "12 phường, xã · " followed by the tier name.
    /// </summary>
    private static PriceSummary Summarize(FranchisePackageTierMatch match, string provinceName)
    {
        var coverage = $"{match.WardCount} phường, xã";
        return match.Fit switch
        {
            FranchisePackageTierFit.BelowMin => new PriceSummary("below", coverage + " · chưa đủ gói", provinceName),
            FranchisePackageTierFit.Match or FranchisePackageTierFit.AboveMax => new PriceSummary("wards", coverage + " · " + match.Tier.Name, provinceName),
            _ => new PriceSummary("wards", coverage, provinceName),
        };
    }
}
