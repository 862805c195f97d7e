namespace Lada.Framework.Data.Enums;

public enum AdsSyncDirection
{
    LadaToPlatform = 1,
    LocalToPlatform = 2,
    PlatformToLada = 3,
    Pull = 4,
    Push = 5,
}
