namespace Lada.Framework.Data.Enums;

public enum AdsConnectionStatus
{
    Active = 1,
    AuthError = 2,
    Connected = 3,
    Draft = 4,
    Error = 5,
    Exhausted = 6,
}
