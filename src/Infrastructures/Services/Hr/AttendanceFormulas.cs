/*
 * Turns a day's worked hours into work credits and overtime amounts using fixed hour thresholds.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public static class AttendanceFormulas
{
    public static decimal CalculateWorkCredits(double totalHours)
    {
        // Exactly 8.0 hours still earns only 0.5, because a full credit needs more than 8 hours.
        if (totalHours > 8.0) return 1.0m;
        if (totalHours >= 3.0) return 0.5m;
        if (totalHours >= 2.0) return 0.25m;
        return 0m;
    }

    public static decimal CalculateOvertimeKips(double totalHours)
    {
        if (totalHours < 13.5) return 0m;
        if (totalHours < 15.0) return 1m;
        if (totalHours < 15.5) return 1.5m;
        return 2m;
    }
}
