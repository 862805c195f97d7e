/*
 * Decides whether an agency is open at a given moment. The moment is converted to Vietnam local
 * time, a dated exception for that day takes priority, and otherwise the weekly row for that
 * weekday applies.
 */
using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Whether an agency is open at a moment, from its weekly hours and its exceptions (Vietnam time).</summary>
public static class AgencyOpenStateCalculator
{
    /// <summary>
    /// Resolved once when the type is first used.
    /// </summary>
    public static readonly TimeZoneInfo VietnamTimeZone = FindVietnamTimeZone();

    private static TimeZoneInfo FindVietnamTimeZone()
    {
        // Tries the IANA id first, then the Windows id; when neither exists, a fixed UTC+7 zone
        // with no daylight saving is built.
        foreach (var id in new[] { "Asia/Ho_Chi_Minh", "SE Asia Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.CreateCustomTimeZone("Asia/Ho_Chi_Minh", TimeSpan.FromHours(7), "Vietnam", "Vietnam");
    }

    public static bool IsOpen(IEnumerable<AgencyHour> hours, IEnumerable<AgencyHourException> exceptions, DateTimeOffset at)
    {
        var local = TimeZoneInfo.ConvertTime(at, VietnamTimeZone);
        var time = local.TimeOfDay;
        // An exception for the local date overrides the weekly hours entirely, including a day
        // marked closed.
        var exception = exceptions.FirstOrDefault(e => !e.IsDeleted && e.Date.Date == local.Date);
        if (exception != null)
            return !exception.IsClosed && Within(exception.OpenTime, exception.CloseTime, time);
        // DayOfWeek is compared as the .NET number, where Sunday is 0 and Saturday is 6.
        var day = hours.FirstOrDefault(h => !h.IsDeleted && h.DayOfWeek == (int)local.DayOfWeek);
        return day != null && !day.IsClosed && Within(day.OpenTime, day.CloseTime, time);
    }

    /// <summary>
    /// Open is inclusive and close exclusive; a missing time means closed, and a close earlier than
    /// open never matches, so hours cannot run past midnight.
    /// </summary>
    private static bool Within(TimeSpan? open, TimeSpan? close, TimeSpan time) =>
        open.HasValue && close.HasValue && time >= open.Value && time < close.Value;
}
