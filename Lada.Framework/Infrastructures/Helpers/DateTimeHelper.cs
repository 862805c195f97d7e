using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// The clock the services stamp rows with (the business time zone, Vietnam's UTC+7, whatever the
/// server's own zone) and whole-day bounds.
/// </summary>
public static class DateTimeHelper
{
    /// <summary>The zone the jobs are scheduled in ("SE Asia Standard Time", Asia/Ho_Chi_Minh).</summary>
    public static readonly TimeZoneInfo BusinessTimeZone = FindBusinessTimeZone();

    private static TimeZoneInfo FindBusinessTimeZone()
    {
        foreach (var id in new[] { "SE Asia Standard Time", "Asia/Ho_Chi_Minh" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.CreateCustomTimeZone("Asia/Ho_Chi_Minh", TimeSpan.FromHours(7), "Vietnam", "Vietnam");
    }

    /// <summary>Now, in the business time zone.</summary>
    public static DateTimeOffset CurrentTime()
    {
        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, BusinessTimeZone);
    }

    /// <summary>Midnight at the start of the value's day, in the value's own offset.</summary>
    public static DateTimeOffset StartOfDay(this DateTimeOffset value)
    {
        return new DateTimeOffset(value.Date, value.Offset);
    }

    /// <summary>The last tick of the value's day, in the value's own offset.</summary>
    public static DateTimeOffset EndOfDay(this DateTimeOffset value)
    {
        return StartOfDay(value).AddDays(1).AddTicks(-1);
    }

    public static DateTime StartOfDay(this DateTime value)
    {
        return value.Date;
    }

    public static DateTime EndOfDay(this DateTime value)
    {
        return value.Date.AddDays(1).AddTicks(-1);
    }

    /// <summary>
    /// For a filter value read dynamically from a SmartTable predicate (a JSON value, a string or
    /// a date), which no typed overload takes at run time.
    /// </summary>
    public static DateTimeOffset StartOfDay(object value)
    {
        return StartOfDay(ToDateTimeOffset(value));
    }

    /// <inheritdoc cref="StartOfDay(object)"/>
    public static DateTimeOffset EndOfDay(object value)
    {
        return EndOfDay(ToDateTimeOffset(value));
    }

    private static DateTimeOffset ToDateTimeOffset(object value)
    {
        if (value is JValue json)
        {
            value = json.Value;
        }
        return value switch
        {
            DateTimeOffset offset => offset,
            DateTime dateTime => new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dateTime, DateTimeKind.Local)
                : dateTime),
            string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal),
            null => throw new ArgumentNullException(nameof(value)),
            _ => throw new ArgumentException($"Not a date: {value}", nameof(value))
        };
    }
}
