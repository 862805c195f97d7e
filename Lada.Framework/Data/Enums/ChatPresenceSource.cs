/*
 * Sources of an agent's presence change, numbered 1 to 3.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatPresenceSource
{
    AutoExpired = 1,
    Manager = 2,
    Self = 3,
}
