namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Provider demo: pure random data (không query DB, không cần repository).
/// Dùng để test pipeline Widget end-to-end khi chưa có provider thật.
/// Khi xoá widget demo, có thể giữ lại provider này để test môi trường sandbox (freelancer dev).
/// </summary>
public class DemoRandomKpiProvider : IWidgetDataProvider
{
    public string Code => "demo.random-kpi";

    public Task<object> GetDataAsync(WidgetDataContext context)
    {
        var range = context.Settings.GetString("TimeRange", "this_month");
        var (start, end) = WidgetTimeRange.Resolve(range);
        // At least 1 so a range always yields some trend points.
        var totalDays = Math.Max(1, (int)(end - start).TotalDays);
        var rnd = new Random();
        // Trend is capped at 30 points, so longer ranges such as this_year still get 30 values.
        var trend = Enumerable.Range(0, Math.Min(totalDays, 30))
            .Select(_ => rnd.Next(20, 120))
            .ToList();
        var current = trend.Sum();
        // previous falls between half and one and a half times current; with current 1000 that is
        // 500 to 1500 inclusive.
        var previous = rnd.Next(Math.Max(1, current / 2), current * 3 / 2 + 1);
        var change = current - previous;
        // previous is at least 1 here, so the zero check is only a guard; change 200 on previous
        // 800 gives 25.0.
        var percent = previous == 0 ? 0 : Math.Round(change * 100.0 / previous, 1);

        var data = new
        {
            Value = current,
            Unit = "đơn",
            ChangeValue = change,
            ChangePercent = percent,
            Comparison = "so với kỳ trước (demo)",
            Trend = trend,
        };
        return Task.FromResult<object>(data);
    }
}
