namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// The clock the services stamp rows with (the server's local time) and whole-day bounds.
/// </summary>
public static class DateTimeHelper
{
    public static DateTimeOffset CurrentTime()
    {
        return DateTimeOffset.Now;
    }

    /// <summary>Midnight at the start of the value's day, in the value's own offset.</summary>
    public static DateTimeOffset StartOfDay(DateTimeOffset value)
    {
        return new DateTimeOffset(value.Date, value.Offset);
    }

    /// <summary>The last tick of the value's day, in the value's own offset.</summary>
    public static DateTimeOffset EndOfDay(DateTimeOffset value)
    {
        return StartOfDay(value).AddDays(1).AddTicks(-1);
    }

    public static DateTime StartOfDay(DateTime value)
    {
        return value.Date;
    }

    public static DateTime EndOfDay(DateTime value)
    {
        return value.Date.AddDays(1).AddTicks(-1);
    }
}
