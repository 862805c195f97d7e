// Stand-in for Google.Ads.GoogleAds (Config, Gax.Config): the client settings the adapter fills.
namespace Google.Ads.Gax.Config
{
    /// <summary>How the client obtains its OAuth2 access token.</summary>
    public enum OAuth2Flow
    {
        APPLICATION,
        SERVICE_ACCOUNT,
    }
}

namespace Google.Ads.GoogleAds.Config
{
    using Google.Ads.Gax.Config;

    public class GoogleAdsConfig
    {
        public OAuth2Flow OAuth2Mode { get; set; } = OAuth2Flow.APPLICATION;
        public string OAuth2ClientId { get; set; }
        public string OAuth2ClientSecret { get; set; }
        public string OAuth2RefreshToken { get; set; }
        public string DeveloperToken { get; set; }
        public string LoginCustomerId { get; set; }
    }
}
