namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Cấu hình giọng đọc (section "Tts"): cache folder, call rate and daily character budgets.
/// </summary>
public class TtsOptions
{
    /// <summary>Empty = App_Data/tts-cache under the content root.</summary>
    public string CacheDir { get; set; } = string.Empty;
    public int MaxConcurrency { get; set; } = 2;
    public int RequestsPerMinute { get; set; } = 60;
    public int MaxTextsPerBatch { get; set; } = 20;
    public int MaxTextLength { get; set; } = 500;
    public int MaxQueueWaitSeconds { get; set; } = 30;
    public int UserDailyCharBudget { get; set; } = 20000;
    public int DailyCharBudget { get; set; } = 200000;
}
