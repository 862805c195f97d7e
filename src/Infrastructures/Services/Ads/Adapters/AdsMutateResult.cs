namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

/// <summary>
/// Outcome of one write to an advertising platform: the external ids it created, keyed the way the
/// request named each node, and the platform's raw answer.
/// </summary>
public class AdsMutateResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PlatformErrorCode { get; set; }
    public string? RawResponseJson { get; set; }
    public string? ExternalCampaignId { get; set; }
    public string? ExternalBudgetId { get; set; }
    public Dictionary<string, string> ExternalGroupIds { get; set; } = new();
    public Dictionary<string, string> ExternalAdIds { get; set; } = new();
    public Dictionary<string, string> ExternalKeywordIds { get; set; } = new();
    public Dictionary<string, string> ExternalScheduleIds { get; set; } = new();
}
