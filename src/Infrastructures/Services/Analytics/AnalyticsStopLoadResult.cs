/*
 * Reports one analytics stop load run: its date window, gap setting, counts of events, stops and
 * dropped or removed items, and elapsed time, all set at creation. Summary renders these values as
 * a single line of semicolon-separated key=value pairs.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public sealed class AnalyticsStopLoadResult {
    public long LoadRunId { get; init; }
    public AnalyticsShipmentLoadMode? Mode { get; init; }
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public int GapMinutes { get; init; }
    public int Events { get; init; }
    public int Stops { get; init; }
    public int Skipped { get; init; }
    public int NoAddress { get; init; }
    public int NoWard { get; init; }
    public int Burst { get; init; }
    public int AgencyAddress { get; init; }
    public int Removed { get; init; }
    public long ElapsedMs { get; init; }
    /// <summary>
    /// A null Mode prints as range, and any other value prints as its enum name in lower case;
    /// LoadRunId is not part of this line.
    /// </summary>
    public string Summary => $"mode={Mode?.ToString().ToLowerInvariant() ?? "range"};{From:yyyy-MM-dd}..{To:yyyy-MM-dd};gap={GapMinutes};events={Events};stops={Stops};" +
        $"no_addr={NoAddress};no_ward={NoWard};burst={Burst};agency={AgencyAddress};skipped={Skipped};removed={Removed};ms={ElapsedMs}";
}
