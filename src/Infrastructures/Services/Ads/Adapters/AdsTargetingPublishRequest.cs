namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// Targeting of one ad group as sent to a platform: keywords, location and language ids,
    /// age range and gender.
    /// </summary>
    public class AdsTargetingPublishRequest
    {
        public List<string> Keywords { get; set; } = new();
        public List<string> LocationIds { get; set; } = new();
        public List<string> LanguageIds { get; set; } = new();
        public int? AgeFrom { get; set; }
        public int? AgeTo { get; set; }
        public string? Gender { get; set; }
        public string? PlatformPayloadJson { get; set; }
    }
}
