/*
 * Lists the two social platforms, numbered from 1.
 */
namespace Lada.Framework.Data.Enums;

/// <summary>
/// An unset value, 0, names neither platform.
/// </summary>
public enum SocialPlatform
{
    Facebook = 1,
    Zalo = 2,
}
