using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Dữ liệu KPI doanh thu cá nhân dùng chung cho các widget đọc "Thành tích doanh số" theo kỳ đã chọn.
///
/// <para>WHY provider riêng: cùng là một con số doanh thu — phân rã theo format (tiền/số/phần trăm)
/// để mỗi widget cấu hình hiển thị kiểu khác nhau, nhưng KHÔNG lặp lại logic query cho từng widget.</para>
/// </summary>
public class SalesPersonalRevenueProvider(ISaleReportService saleReportService) : IWidgetDataProvider
{
	public string Code => "sales.personal-revenue";

	public async Task<object?> GetDataAsync(WidgetDataContext context)
	{
		// An unset TimeRange falls back to this_month.
		var (start, end) = WidgetTimeRange.Resolve(context.Settings.GetString("TimeRange", "this_month"));

		var current = await QueryRevenueAsync(context, start, end);

		// So với kỳ trước có cùng độ dài liền kề, để widget hiển thị xu hướng.
		var spanDays = end - start;
		// The previous window is the same length and ends exactly at start, e.g. 1st to 31st maps
		// back to the 31 days before the 1st.
		var previous = await QueryRevenueAsync(context, start - spanDays, start);

		var diff = current - previous;
		// With zero previous revenue the percentage is null rather than a division by zero; a rise
		// from 0 to 500 shows only the amount.
		double? diffPercent = previous == 0
			? null
			: (double)Math.Round(diff * 100m / previous, 1);

		// Previous carries the difference from the prior period, not the prior revenue itself.
		return new { Current = current, Format = "currency", Previous = diff, PreviousPercent = diffPercent, PreviousLabel = "so với kỳ trước" };
	}

	/// <summary>Gọi đúng query của báo cáo doanh số — tận dụng authorization sẵn có (user chỉ thấy doanh số mình).</summary>
	private async Task<decimal> QueryRevenueAsync(WidgetDataContext context, DateTime start, DateTime end)
	{
		var param = new SmartTableParam
		{
			// WHY -1 ngày cho EndDate: báo cáo coi EndDate là inclusive của ngày cuối, nhưng phạm vi thời gian này đi
			// liền kề nhau (start kỳ sau == end kỳ trước) — để EndDate = start của kỳ sau thì cả hai kỳ cùng đếm dòng
			// nằm đúng ở ranh giới, làm trùng lặp doanh thu.
			Search = new Search
			{
				PredicateObject = new JObject
				{
					["StartDate"] = new DateTimeOffset(start),
					["EndDate"] = new DateTimeOffset(end.AddDays(-1))
				}
			}
		};

		var result = await saleReportService.GetOrderRevenueBySaleAsync(param, context.UserId);
		// A null result or null Items sums to 0.
		var items = result?.Items ?? Enumerable.Empty<Infrastructures.DTO.Reports.Items.Orders.OrderRevenueBySaleItem>();

		// Service đã lọc sẵn theo saleId nhưng vẫn áp lại để widget không phụ thuộc vào behavior đó.
		return items
			.Where(item => item.SaleId == context.UserId)
			.Sum(item => item.TotalRevenue);
	}
}
