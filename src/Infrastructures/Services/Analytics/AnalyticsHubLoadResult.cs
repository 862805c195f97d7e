/*
 * Holds the counts and timing from one hub load run, and its Summary packs every field into a
 * single semicolon-separated line.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public sealed class AnalyticsHubLoadResult
{
    public long LoadRunId { get; init; }
    public AnalyticsShipmentLoadMode Mode { get; init; }
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    /// <summary>
    /// Defaults to an empty list, which Summary prints as "none".
    /// </summary>
    public IReadOnlyList<int> Hubs { get; init; } = [];
    public int Rows { get; init; }
    public int Inbound { get; init; }
    public int Outbound { get; init; }
    public int ByActor { get; init; }
    public int RepeatScans { get; init; }
    public int WithoutInbound { get; init; }
    public int LeftForDelivery { get; init; }
    public long ElapsedMs { get; init; }

    /// <summary>
    /// Mode is lowercased and dates use yyyy-MM-dd; hubs 3 and 7 print as "hubs=3,7". Inbound is
    /// labelled den, Outbound di, LeftForDelivery giao and WithoutInbound no_in.
    /// </summary>
    public string Summary =>
        $"mode={Mode.ToString().ToLowerInvariant()};{From:yyyy-MM-dd}..{To:yyyy-MM-dd};hubs={(Hubs.Count == 0 ? "none" : string.Join(',', Hubs))};" +
        $"rows={Rows};den={Inbound};di={Outbound};giao={LeftForDelivery};actor={ByActor};repeat={RepeatScans};no_in={WithoutInbound};ms={ElapsedMs}";
}
