/*
 * Serves internal price-table versions to two kinds of callers: users who can see the whole
 * network, and agencies limited to their own prices. Both public methods first resolve the
 * caller's access from the user id. They then build per-version info with LoadInfosAsync and map
 * versions to display items with ToItemsAsync. SearchVersionsAsync loads every version of a kind,
 * filters, sorts and pages in memory. GetVersionAsync builds one version's detail: cells, a
 * comparison with the listed frame, and a route matrix, plus action flags and approval checks for
 * network users, or with network-wide data removed for agency callers.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lada.Framework.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Newtonsoft.Json.Linq;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Bảng giá nội bộ / bưu cục – thao tác + truy vết lịch sử.</summary>
public partial class InternalPriceService : IInternalPriceService
{
    public const string MinRetainPercentKey = "InternalPrice.MinRetainPercent";
    public const string VersionCodePatternKey = "InternalPrice.VersionCodePattern";
    /// <summary>
    /// User-facing text for when another user has just edited the version; it asks the user to
    /// reload and try again.
    /// </summary>
    public const string ChangedMessage = "Phiên bản vừa được người khác sửa — tải lại để xem bản mới nhất rồi thao tác lại.";
    public const string ReminderDaysKey = "InternalPrice.ReminderDaysBefore";
    /// <summary>
    /// Page size falls back to 20 when missing or not positive, and is capped at 200.
    /// </summary>
    private const int DefaultPageSize = 20;
    private const int MaxPageSize = 200;

    private readonly IRepository<InternalPriceVersion> _versionRepo;
    private readonly IRepository<InternalPriceVersionScope> _scopeRepo;
    private readonly IRepository<InternalPriceCell> _cellRepo;
    private readonly IRepository<Price> _priceRepo;
    private readonly IRepository<Route> _routeRepo;
    private readonly IRepository<Customer> _customerRepo;
    private readonly IRepository<Agency> _agencyRepo;
    private readonly IUserRepository<User> _userRepo;
    private readonly IUserRoleResolver _roleResolver;
    private readonly IAppConfigService _appConfig;
    private readonly ILogger<InternalPriceService> _logger;
    /// <summary>
    /// Source of the current time. It defaults to DateTimeHelper.CurrentTime, so a fixed clock can
    /// be passed in to pin what "today" means.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// The ledger and notifier are optional constructor arguments and may be null.
    /// </summary>
    private readonly IFranchiseLedgerService? _ledger;
    private readonly IFranchiseNotifier? _notifier;

    public InternalPriceService(
        IRepository<InternalPriceVersion> versionRepo,
        IRepository<InternalPriceVersionScope> scopeRepo,
        IRepository<InternalPriceCell> cellRepo,
        IRepository<Price> priceRepo,
        IRepository<Route> routeRepo,
        IRepository<Customer> customerRepo,
        IRepository<Agency> agencyRepo,
        IUserRepository<User> userRepo,
        IUserRoleResolver roleResolver,
        IAppConfigService appConfig,
        ILogger<InternalPriceService> logger,
        Func<DateTimeOffset>? clock = null,
        IFranchiseLedgerService? ledger = null,
        IFranchiseNotifier? notifier = null)
    {
        _ledger = ledger;
        _notifier = notifier;
        _versionRepo = versionRepo;
        _scopeRepo = scopeRepo;
        _cellRepo = cellRepo;
        _priceRepo = priceRepo;
        _routeRepo = routeRepo;
        _customerRepo = customerRepo;
        _agencyRepo = agencyRepo;
        _userRepo = userRepo;
        _roleResolver = roleResolver;
        _appConfig = appConfig;
        _logger = logger;
        _clock = clock ?? DateTimeHelper.CurrentTime;
    }

    /// <summary>
    /// Only the date part of the clock is kept, so visibility checks compare whole days.
    /// </summary>
    private DateTime Today => _clock().Date;

    public async Task<SmartTableResult<InternalPriceVersionItem>> SearchVersionsAsync(SmartTableParam? param, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Example: PageSize 500 becomes 200, while 0, a negative value or a missing value becomes
        // 20. A PageIndex of 0 or less becomes 1.
        var pageSize = param?.Pagination?.PageSize is > 0 and var ps ? Math.Min(ps, MaxPageSize) : DefaultPageSize;
        var pageIndex = Math.Max(1, param?.Pagination?.PageIndex ?? 1);
        // A caller who can only view their own agency still gets an empty page here, never a
        // partial list.
        if (!access.CanSeeAll)
        {
            // Bưu cục không có lưới cho chọn — danh sách để trống, không lộ dữ liệu.
            return Page(new List<InternalPriceVersionItem>(), pageIndex, pageSize);
        }

        // The filter is null when the param or its Search part is missing. Each Read helper
        // receives it as is.
        JObject filter = param?.Search?.PredicateObject;
        var kind = ReadInt(filter, "kind");
        var status = ReadInt(filter, "status");
        var agencyId = ReadInt(filter, "agencyId");
        var effectiveAt = ReadDate(filter, "effectiveAt");
        // "keyword" takes precedence, and "globalSearch" is used only when "keyword" is absent.
        var keyword = ReadString(filter, "keyword") ?? ReadString(filter, "globalSearch");

        var query = _versionRepo.Query();
        // Only the kind filter runs in the database. Status, scope and effective date depend on
        // the computed items and infos, so they are applied after loading.
        if (kind is > 0) query = query.Where(v => (int)v.Kind == kind.Value);
        var versions = await query.ToListAsync();
        // infos is keyed by version id. The effective-date filter below looks up each item's info
        // here.
        var infos = await LoadInfosAsync(versions);
        var items = await ToItemsAsync(versions, infos);

        IEnumerable<InternalPriceVersionItem> filtered = items;
        if (status is > 0) filtered = filtered.Where(i => (int)i.DisplayStatus == status.Value);
        // A network-wide version matches any agency filter. A scoped version matches only if that
        // agency is in its scope list.
        if (agencyId is > 0) filtered = filtered.Where(i => i.ScopeType == InternalPriceScopeType.AllSystem || i.ScopeAgencyIds.Contains(agencyId.Value));
        if (effectiveAt is not null)
        {
            var day = effectiveAt.Value.Date;
            filtered = filtered.Where(i =>
            {
                var info = infos[i.Id];
                // A version qualifies only if it is approved and has already started on the
                // requested day.
                if (info.Status != InternalPriceVersionStatus.Approved || info.EffectiveFrom > day)
                {
                    return false;
                }
                // The end date is computed against all loaded infos, narrowed to the filtered
                // agency when one is given. The end is exclusive: with an end of the 10th, the 9th
                // matches and the 10th does not.
                var to = InternalPriceResolver.EffectiveEnd(info, infos.Values, agencyId is > 0 ? agencyId : null);
                return to is null || day < to;
            });
        }
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The keyword is trimmed and matched case-insensitively against the version code or
            // the name.
            var kw = keyword.Trim();
            filtered = filtered.Where(i =>
                i.VersionCode.Contains(kw, StringComparison.OrdinalIgnoreCase)
                || i.Name.Contains(kw, StringComparison.OrdinalIgnoreCase));
        }

        // Sorting happens on the full filtered set before paging, so page boundaries follow the
        // requested order.
        var sorted = Sort(filtered, param?.Sort);
        return Page(sorted.ToList(), pageIndex, pageSize);
    }

    public async Task<InternalPriceResult<InternalPriceVersionDetail>> GetVersionAsync(int id, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Viewing a detail needs either network-wide visibility or permission to view one's own
        // agency's prices.
        if (!access.CanSeeAll && !access.CanViewOwn)
        {
            return InternalPriceResult<InternalPriceVersionDetail>.Forbidden("Bạn không có quyền với bảng giá nội bộ này.");
        }

        var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
        if (version is null)
        {
            return InternalPriceResult<InternalPriceVersionDetail>.NotFound("Không tìm thấy phiên bản bảng giá.");
        }
        // Despite the name, this holds every version of the same kind. Sibling versions are needed
        // to work out visibility and effective ranges relative to each other.
        var scopes = await _versionRepo.Query().Where(v => v.Kind == version.Kind).ToListAsync();
        var infos = await LoadInfosAsync(scopes);

        // Agency callers pass only if the version is visible to their own agency as of today.
        if (!access.CanSeeAll && !IsVisibleToAgency(infos[version.Id], infos.Values, access.OwnAgencyId, Today))
        {
            return InternalPriceResult<InternalPriceVersionDetail>.Forbidden("Bưu cục chỉ xem được bảng đang hoặc sắp áp dụng cho chính mình.");
        }

        var cells = await _cellRepo.Query().Where(c => c.VersionId == id).ToListAsync();
        // The listed frame for this kind is compared with the version's cells. The result feeds
        // the alignment flag, the diff list and the approval checks.
        var (frameId, frame) = await LoadListedFrameAsync(version.Kind);
        var frameCheck = InternalPriceFrame.Compare(frame.Entries, cells);

        var items = await ToItemsAsync(new List<InternalPriceVersion> { version }, infos);
        // Exactly one version was passed in, so exactly one item is expected back.
        var item = items.Single();
        var scopeAgencies = await AgencyOptionsAsync(infos[version.Id].AgencyIds);
        var detail = new InternalPriceVersionDetail
        {
            Version = item,
            Cells = ToCellItems(cells, frame.Entries),
            ScopeAgencies = scopeAgencies,
            IsFrameAligned = frameCheck.IsAligned,
            FrameDiffs = frameCheck.Diffs.Select(ToDiffItem).ToList(),
            FrameWarnings = frame.Warnings.ToList(),
        };
        var (rows, columns) = BuildMatrix(cells, await RouteInfoAsync());
        detail.Rows = rows;
        detail.Columns = columns;

        if (access.CanSeeAll)
        {
            // Editing and approving are possible only while pending. Cancelling is possible while
            // pending or approved. Each action also needs the matching permission flag, except
            // copy, which needs only manage rights in any status.
            var editable = version.Status == InternalPriceVersionStatus.Pending;
            var approvable = version.Status == InternalPriceVersionStatus.Pending;
            var cancellable = version.Status == InternalPriceVersionStatus.Pending || version.Status == InternalPriceVersionStatus.Approved;
            detail.Actions = new InternalPriceVersionActions
            {
                CanEdit = editable && access.Flags.CanManage,
                CanApprove = approvable && access.Flags.CanApprove,
                CanCancel = cancellable && access.Flags.CanApprove,
                CanSetEffectiveTo = version.Status == InternalPriceVersionStatus.Approved && access.Flags.CanApprove,
                CanCopy = access.Flags.CanManage,
            };
            // Approval blockers and warnings are worked out only for pending versions, since only
            // those can still be approved.
            if (editable)
            {
                var scopeProblems = await ScopeProblemsAsync(version.ScopeType, infos[version.Id].AgencyIds);
                var (blockers, warnings) = EvaluateApproval(version, infos, cells, frameCheck, actor, access, scopeProblems);
                detail.ApprovalBlockers = blockers;
                detail.ApprovalWarnings = warnings;
            }
        }
        else
        {
            // Bưu cục: chỉ giá áp dụng cho mình, không lộ toàn mạng/bản riêng bưu cục khác.
            item.Note = null;
            item.CreatedByUserName = item.UpdatedByUserName = string.Empty;
            item.ApprovedByUserName = null;
            item.CancelReason = null;
            // Agency callers see only their own agency in the scope lists. The label shows just
            // whether the version is network-wide or agency-specific.
            detail.ScopeAgencies = scopeAgencies.Where(a => a.Id == access.OwnAgencyId).ToList();
            item.ScopeAgencyIds = item.ScopeAgencyIds.Where(a => a == access.OwnAgencyId).ToList();
            item.ScopeLabel = item.ScopeType == InternalPriceScopeType.AllSystem ? "Toàn mạng" : "Bản riêng của bưu cục";
            // The default coefficient, override count and source version are cleared so that how
            // the prices were derived is not shown to the agency.
            item.DefaultCoefficient = null;
            item.OverriddenCount = 0;
            item.SourceVersionId = null;
            item.SourceVersionCode = null;
            // Per-cell coefficients and override markers are hidden as well; only the resulting
            // prices remain.
            foreach (var cell in detail.Cells)
            {
                cell.Coefficient = null;
                cell.IsOverridden = false;
            }
            // Frame differences and warnings are dropped, and the version is reported as aligned,
            // so agency callers never see frame mismatches.
            detail.FrameDiffs = new List<InternalPriceFrameDiffItem>();
            detail.FrameWarnings = new List<string>();
            detail.IsFrameAligned = true;
        }
        return InternalPriceResult<InternalPriceVersionDetail>.Ok(detail);
    }
}
