/*
 * Builds a bar-chart series of daily fuel cost for the dashboard. The TimeRange setting, which
 * defaults to "last_7d", is resolved to a from/to pair and sent as StartDate/EndDate in a
 * SmartTableParam search predicate to the fuel refill report service. The returned per-day items
 * are sorted by RefillDate and turned into parallel label and value lists.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Chi phí nhiên liệu theo ngày — tận dụng mô-đun báo cáo nạp thẻ/đổ dầu đang có
/// (khoảng ngày do TimeRange quyết định).
/// </summary>
public class FuelDailyCostProvider : IWidgetDataProvider
{
    private readonly IFuelRefillReportService _fuelRefillReportService;

    public FuelDailyCostProvider(IFuelRefillReportService fuelRefillReportService)
    {
        _fuelRefillReportService = fuelRefillReportService;
    }

    public string Code => "fuel.daily-cost";

    public async Task<object?> GetDataAsync(WidgetDataContext context)
    {
        var (from, to) = WidgetTimeRange.Resolve(context.Settings.GetString("TimeRange", "last_7d"));

        // EndDate lùi 1 ngày so với biên trên của TimeRange.
        var query = new SmartTableParam
        {
            Search = new Search
            {
                PredicateObject = new JObject
                {
                    ["StartDate"] = new DateTimeOffset(from),
                    ["EndDate"] = new DateTimeOffset(to.AddDays(-1)),
                },
            },
        };

        var result = await _fuelRefillReportService.GetFuelRefillReportByDateAsync(query);

        // A null result or null Items gives an empty chart. The ascending sort matters because
        // labels and data are both projected from this one list, so the i-th day/month label lines
        // up with the i-th TotalActualAmount.
        var items = (result?.Items ?? Enumerable.Empty<DTO.Reports.Items.FuelCards.FuelRefillReportByDateItem>())
            .OrderBy(item => item.RefillDate)
            .ToList();

        return new
        {
            chartType = "bar",
            valueType = "currency",
            labels = items.Select(item => item.RefillDate.ToString("dd/MM")).ToList(),
            series = new[]
            {
                new
                {
                    name = "Chi phí nhiên liệu",
                    data = items.Select(item => item.TotalActualAmount).ToList(),
                },
            },
        };
    }
}
