using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Dashboards;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Data provider widget — domain XE TẢI, alert đến hạn/quá hạn bảo dưỡng. Lấy các xe
/// trong phạm vi agency của user có component quá hạn hoặc sắp đến hạn, xếp xe nhiều
/// quá hạn nhất trước; kế đến nhiều sắp đến hạn, rồi theo biển số.
/// Tham số context.Settings:
/// <list type="bullet">
///   <item><c>TopN</c> (int, mặc định 5, giới hạn 3..20): số hàng top.</item>
///   <item><c>IncludeStaleOdo</c> (bool, mặc định false): bao gồm cả xe chỉ bị ngưng cập nhật ODO.</item>
/// </list>
/// </summary>
public class TruckMaintenanceDueProvider : IWidgetDataProvider
{
    public const string WidgetCode = "truck.maintenance-due";

    /// <summary>Đường Tình trạng xe (vận hành) — footer "Xem chi tiết" trỏ về đây.</summary>
    public const string FleetConditionUrl = "/tinh-trang-xe-tai";

    /// <summary>Kích cỡ trang dùng để lấy toàn bộ xe trong một lần gọi.</summary>
    public const int FleetPageSize = 500;
    /// <summary>
    /// These bounds match the TopN documentation above.
    /// </summary>
    private const int MinTopN = 3, MaxTopN = 20, DefaultTopN = 5;
    private readonly ITruckConditionService _conditionService;
    private readonly IMaintenanceAgencyScopeResolver _scopeResolver;

    /// <param name="conditionService">Đọc bảng điều kiện bảo dưỡng (<see cref="ITruckConditionService.SearchFleet"/>).</param>
    /// <param name="scopeResolver">Phạm vi agency user dashboard đang theo, dùng chung với màn Tình trạng xe.</param>
    public TruckMaintenanceDueProvider(
        ITruckConditionService conditionService,
        IMaintenanceAgencyScopeResolver scopeResolver)
    {
        _conditionService = conditionService;
        _scopeResolver = scopeResolver;
    }

    /// <inheritdoc />
    public string Code => WidgetCode;

    /// <summary>
    /// Lấy các xe từ SearchFleet, lọc xe quá hạn/sắp đến hạn,
    /// xếp xe nhiều quá hạn nhất ở trên.
    /// </summary>
    /// <inheritdoc />
    public async Task<object> GetDataAsync(WidgetDataContext context)
    {
        // TopN is clamped to 3..20 in the same way as the search widget does it.
        var topN = Math.Clamp(context.Settings.GetInt("TopN", DefaultTopN), MinTopN, MaxTopN);
        var includeStaleOdo = context.Settings.GetBool("IncludeStaleOdo", false);

        // The scope comes from the dashboard user, so the widget shows only the agencies that user
        // covers.
        var scope = await _scopeResolver.ResolveAsync(context.UserId);

        // A single page sorted by plate is meant to return the whole fleet at once. The fleet
        // statistics below depend on that.
        var param = new SmartTableParam
        {
            Pagination = new Pagination
            {
                PageIndex = 1,
                PageSize = FleetPageSize
            },
            Sort = new Sort
            {
                Predicate = "LicensePlate",
                Reverse = false
            },
            Search = new Search()
        };

        // TongOto uses TotalRecord from this result, which can be larger than the number of items
        // actually loaded.
        var result = await _conditionService.SearchFleet(param, scope);

        // A null result or null Items gives an empty list, so every count below becomes 0 and no
        // row is returned.
        var everything = result?.Items?.ToList() ?? new List<TruckConditionItem>();

        // Stale ODO alone qualifies a truck only when IncludeStaleOdo is set. The ordering runs
        // overdue count, then due-soon, then stale ODO, and finally plate, so equal counts come
        // out in a fixed order.
        var ranked = everything
            .Where(x => x.OverdueCount > 0 || x.DueSoonCount > 0 || (includeStaleOdo && x.StaleOdoCount > 0))
            .OrderByDescending(x => x.OverdueCount)
            .ThenByDescending(x => x.DueSoonCount)
            .ThenByDescending(x => x.StaleOdoCount)
            .ThenBy(x => x.LicensePlate)
            .ToList();

        // The ranking is done in memory over one fetched page. Trucks beyond FleetPageSize are
        // never ranked or counted.
        var rows = ranked
            .Take(topN)
            .Select(x => new
            {
                TruckId = x.TruckId,
                LicensePlate = x.LicensePlate,
                AgencyName = x.AgencyName,
                OverdueCount = x.OverdueCount,
                DueSoonCount = x.DueSoonCount,
                StaleOdoCount = x.StaleOdoCount,
                WorstLevel = x.WorstLevel,
                WorstLevelStr = x.WorstLevelStr,
                CurrentOdo = x.CurrentOdo,
                OdoRecordedAtStr = x.OdoRecordedAtStr
            })
            .ToList();

        // SoSapToi counts only trucks with nothing overdue, so SoQuaHan and SoSapToi never
        // overlap. SoOdoNgung can overlap with both. DaGioiHan is true when the total exceeds 500,
        // which means the counts cover only the first page.
        return new
        {
            Cot = new object[]
            {
                new { Truong = "LicensePlate", Nhan = "Biển số", Kieu = "text" },
                new { Truong = "AgencyName", Nhan = "Chi nhánh", Kieu = "text" },
                new { Truong = "OverdueCount", Nhan = "Quá hạn", Kieu = "number" },
                new { Truong = "DueSoonCount", Nhan = "Sắp đến hạn", Kieu = "number" },
                new { Truong = "WorstLevelStr", Nhan = "Mức", Kieu = "text" },
            },
            Ds = rows,
            TongSo = ranked.Count,
            FooterUrl = FleetConditionUrl,
            ThongKe = new
            {
                TongOto = result?.TotalRecord ?? 0,
                SoQuaHan = everything.Count(x => x.OverdueCount > 0),
                SoSapToi = everything.Count(x => x.OverdueCount == 0 && x.DueSoonCount > 0),
                SoOdoNgung = everything.Count(x => x.StaleOdoCount > 0),
                DaGioiHan = (result?.TotalRecord ?? 0) > FleetPageSize,
            },
        };
    }
}
