namespace Lada.Framework.Data.Enums;

public enum AdsPlatform
{
    Facebook = 1,
    Google = 2,
    GoogleAds = 3,
}
