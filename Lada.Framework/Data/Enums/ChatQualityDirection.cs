/*
 * Chat quality directions; only one member, with value 1, exists.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatQualityDirection
{
    TuNgua = 1,
}
