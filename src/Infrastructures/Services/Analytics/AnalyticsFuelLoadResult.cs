/*
 * Holds the counts and elapsed time of one fuel-refill load run over a date range. Summary
 * flattens them into a single line of semicolon-separated key=value pairs.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public sealed class AnalyticsFuelLoadResult
{
    public long LoadRunId { get; init; }
    public AnalyticsShipmentLoadMode Mode { get; init; }
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public int Refills { get; init; }
    public int Vehicles { get; init; }
    public int Pending { get; init; }
    public int Rejected { get; init; }
    public int Duplicates { get; init; }
    public int OdoFirst { get; init; }
    public int OdoNotPositive { get; init; }
    public int OdoTooLong { get; init; }
    public long ElapsedMs { get; init; }

    /// <summary>
    /// The mode is lowercased, and From and To are written as yyyy-MM-dd joined by "..".
    /// </summary>
    public string Summary =>
        $"mode={Mode.ToString().ToLowerInvariant()};{From:yyyy-MM-dd}..{To:yyyy-MM-dd};refills={Refills};vehicles={Vehicles};pending={Pending};" +
        $"rejected={Rejected};dup={Duplicates};odo_first={OdoFirst};odo_nonpos={OdoNotPositive};odo_long={OdoTooLong};ms={ElapsedMs}";
}
