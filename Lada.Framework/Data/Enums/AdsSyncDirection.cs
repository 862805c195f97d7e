using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Direction of a logged sync call: read from the platform, or write to it.</summary>
public enum AdsSyncDirection
{
    [Description("Kéo về từ nền tảng")]
    Pull = 1,
    [Description("Kéo về từ nền tảng")]
    PlatformToLada = Pull,
    [Description("Đẩy lên nền tảng")]
    Push = 2,
    [Description("Đẩy lên nền tảng")]
    LadaToPlatform = Push,
    [Description("Đẩy lên nền tảng")]
    LocalToPlatform = Push,
}
