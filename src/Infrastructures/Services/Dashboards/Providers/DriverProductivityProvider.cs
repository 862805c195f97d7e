/*
 * Builds the data for a dispatch dashboard table that ranks drivers by their combined pickup and
 * delivery count over a chosen date range. The TimeRange setting, which defaults to "today", is
 * resolved to a from/to pair. That pair is sent as FromDate/ToDate in a SmartTableParam search
 * predicate to the driver report service, together with the user id. The returned groups are
 * sorted by TotalCount descending, cut to TopN rows, and returned with column definitions and the
 * full group count.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Top lái xe tạo phiếu nhiều nhất — tận dụng mô-đun báo cáo hoạt động đang có
/// (Pickup + Delivery, lọc theo khoảng ngày phía dưới).
/// </summary>
public class DriverProductivityProvider : IWidgetDataProvider
{
    private readonly IDriverReportService _driverReportService;

    public DriverProductivityProvider(IDriverReportService driverReportService)
    {
        _driverReportService = driverReportService;
    }

    public string Code => "dispatch.driver-productivity";

    public async Task<object?> GetDataAsync(WidgetDataContext context)
    {
        var (from, to) = WidgetTimeRange.Resolve(context.Settings.GetString("TimeRange", "today"));
        // TopN defaults to 10 and is clamped to 5..50, so a setting of 3 yields 5 rows and a
        // setting of 200 yields 50.
        var topN = Math.Clamp(context.Settings.GetInt("TopN", 10), 5, 50);

        // ToDate lùi 1 ngày so với biên trên của TimeRange.
        var query = new SmartTableParam
        {
            Search = new Search
            {
                PredicateObject = new JObject
                {
                    ["FromDate"] = new DateTimeOffset(from),
                    ["ToDate"] = new DateTimeOffset(to.AddDays(-1)),
                },
            },
        };

        var result = await _driverReportService.GetDriverProductivityReportByDateAsync(query, context.UserId);

        // A null result or null Items becomes an empty list, which gives empty rows and a total of
        // 0.
        var items = (result?.Items ?? Enumerable.Empty<DTO.Reports.Items.Operations.DriverProductivityGroupItem>())
            .OrderByDescending(group => group.TotalCount)
            .ToList();

        // Each column field is the nameof of a group property, and each row carries properties
        // with the same names, so the table binds fields to row values by name. total counts every
        // group, not only the TopN rows shown.
        return new
        {
            columns = new object[]
            {
                new { field = nameof(DTO.Reports.Items.Operations.DriverProductivityGroupItem.DriverFullName), displayName = "Lái xe", type = "text" },
                new { field = nameof(DTO.Reports.Items.Operations.DriverProductivityGroupItem.PickupCount), displayName = "Lấy hàng", type = "number" },
                new { field = nameof(DTO.Reports.Items.Operations.DriverProductivityGroupItem.DeliveryCount), displayName = "Giao hàng", type = "number" },
                new { field = nameof(DTO.Reports.Items.Operations.DriverProductivityGroupItem.TotalCount), displayName = "Tổng lượt", type = "number" },
            },
            rows = items.Take(topN)
                .Select(group => new
                {
                    group.DriverFullName,
                    group.PickupCount,
                    group.DeliveryCount,
                    group.TotalCount,
                })
                .ToList(),
            total = items.Count,
        };
    }
}
