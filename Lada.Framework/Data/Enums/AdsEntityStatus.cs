namespace Lada.Framework.Data.Enums;

public enum AdsEntityStatus
{
    Unknown = 0,
    Active = 1,
    Draft = 2,
    Paused = 3,
    Removed = 4,
    Running = 5,
}
