namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Loads analytics.HubEventFact: arrivals at and departures from the hubs (AppConfig Analytics.HubAgencyIds).</summary>
public partial class AnalyticsHubEventFactBuilder
{
    public const string HubAgencyIdsConfigKey = "Analytics.HubAgencyIds";

    /// <summary>
    /// The hub agency ids of the setting: positive integers split by commas, semicolons or spaces,
    /// in order, each once; anything else is skipped.
    /// </summary>
    public static IReadOnlyList<int> ParseHubIds(string? config)
    {
        if (string.IsNullOrWhiteSpace(config)) return [];
        var ids = new List<int>();
        foreach (var part in config.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(part.Trim(), out var id) && id > 0 && !ids.Contains(id))
                ids.Add(id);
        }
        return ids;
    }
}
