namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards;

/// <summary>
/// Resolve preset (vd "this_month", "last_30d") thành cặp (Start, End) datetime
/// để provider làm BETWEEN <c>WHERE LogDate &gt;= Start AND LogDate &lt; End</c>.
///
/// Convention pattern:
/// - Front-end widget setting giữ <c>TimeRange</c> là string (display + URL state).
/// - Backend provider convert sang dates qua helper này, tránh duplicate logic.
/// - Preset chưa support → fallback <c>this_month</c> để không bind hỏng.
/// - Để giữ <c>End</c> exclusive (dùng <c>&lt; End</c>), ví dụ <c>this_month</c> kết thúc ngày 1 tháng sau.
/// </summary>
public static class WidgetTimeRange
{
    public static (DateTime Start, DateTime End) Resolve(string? preset)
    {
        var today = DateTime.Today;
        switch (preset)
        {
            case "today":
                return (today, today.AddDays(1));
            case "yesterday":
                return (today.AddDays(-1), today);
            case "this_week":
                // DayOfWeek puts Sunday at 0; adding 6 mod 7 shifts it so Monday is 0 and Sunday
                // 6, e.g. Wednesday (3) gives 2.
                int delta = ((int)today.DayOfWeek + 6) % 7; // Monday = 0
                var start = today.AddDays(-delta);
                return (start, start.AddDays(7));
            case "this_quarter":
                // Maps a month to its quarter's first month: May (5) gives (4/3)*3+1 = 4.
                int qStartMonth = ((today.Month - 1) / 3) * 3 + 1;
                var qStart = new DateTime(today.Year, qStartMonth, 1);
                return (qStart, qStart.AddMonths(3));
            case "this_year":
                var yearStart = new DateTime(today.Year, 1, 1);
                return (yearStart, yearStart.AddYears(1));
            case "last_7d":
                // Covers today plus the 6 days before it, seven whole days, with End at tomorrow
                // so today is included.
                return (today.AddDays(-6), today.AddDays(1));
            case "last_30d":
                // Same shape as last_7d: today and the 29 days before make 30 days.
                return (today.AddDays(-29), today.AddDays(1));
            case "this_month":
            // Unknown, null and empty presets all fall back to the current month.
            default:
                var monthStart = new DateTime(today.Year, today.Month, 1);
                return (monthStart, monthStart.AddMonths(1));
        }
    }
}
