namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Shared period arithmetic for KPI workflows.
///
/// All month boundaries are in Vietnam time (UTC+7) regardless of server
/// timezone.
/// </summary>
public static class KpiPeriod
{
    /// <summary>Fixed UTC+7 offset.</summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(7);

    /// <summary>First moment of the given month in VN time.</summary>
    public static DateTimeOffset MonthStart(int year, int month) =>
        new DateTimeOffset(new DateTime(year, month, 1), Offset);

    /// <summary>Last moment of the given month in VN time (inclusive).</summary>
    public static DateTimeOffset MonthEnd(int year, int month) =>
        MonthStart(year, month).AddMonths(1).AddTicks(-1);

    /// <summary>The calendar month preceding <paramref name="moment"/>.</summary>
    public static (int Year, int Month) PreviousMonthOf(DateTimeOffset moment)
    {
        var local = moment.ToOffset(Offset);
        // Stepping back from the first of the month avoids day overflow; from 2024-01-xx this
        // gives December 2023.
        var prior = new DateTime(local.Year, local.Month, 1).AddMonths(-1);
        return (prior.Year, prior.Month);
    }

    /// <summary>The calendar month containing <paramref name="moment"/>.</summary>
    public static (int Year, int Month) CurrentMonthOf(DateTimeOffset moment)
    {
        // Year and month are read after the shift to UTC+7, so they can differ from the server's
        // local or UTC calendar.
        var local = moment.ToOffset(Offset);
        return (local.Year, local.Month);
    }

    /// <summary>Calendar months making up quarter <paramref name="quarter"/> (1..4).</summary>
    public static (int StartMonth, int EndMonth) QuarterMonths(int quarter)
    {
        // Quarter 1 gives months 1–3 and quarter 4 gives 10–12; values outside 1..4 are not
        // checked and yield months beyond that range.
        var start = ((quarter - 1) * 3) + 1;
        return (start, start + 2);
    }
}
