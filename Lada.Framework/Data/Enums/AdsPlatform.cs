using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Advertising platform; the Google adapter registers itself as GoogleAds, models default to Google.</summary>
public enum AdsPlatform
{
    [Description("Facebook")]
    Facebook = 1,
    [Description("Google Ads")]
    Google = 2,
    [Description("Google Ads")]
    GoogleAds = Google,
}
