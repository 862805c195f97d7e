using Soldevel.BackEnd.Infrastructures.Services.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Helper dùng chung cho các provider SỐ LIỆU KPI/revenue: đọc setting "Period" rồi
/// quy ra kỳ cần lấy, đồng thời cung cấp nhãn hiển thị theo đúng kỳ đó.
/// </summary>
public static class KpiWidgetPeriod
{
	/// <summary>Key setting dùng chung cho mọi widget có chọn tháng KPI.</summary>
	public const string SettingKey = "Period";

	/// <summary>
	/// These are the only two values that Resolve tells apart.
	/// </summary>
	public const string Current = "current";
	public const string Previous = "previous";

	/// <summary>Quy giá trị setting về (year, month) cần lấy số liệu.</summary>
	/// <param name="settings">Setting widget; giá trị lạ → tháng hiện tại.</param>
	public static (int Year, int Month) Resolve(WidgetSettings settings, DateTimeOffset now)
	{
		// A missing setting falls back to the current month, and any value other than "previous"
		// (case-insensitive) also resolves to the current month.
		var period = settings.GetString(SettingKey, Current);
		return string.Equals(period, Previous, StringComparison.OrdinalIgnoreCase)
			? KpiPeriod.PreviousMonthOf(now)
			: KpiPeriod.CurrentMonthOf(now);
	}

	/// <summary>Nhãn hiển thị dưới số chính — ghi rõ "tháng ... năm ..." theo đúng kỳ đang hiển thị.</summary>
	public static string Label(int year, int month)
		=> $"tháng {month}/{year}";
}
