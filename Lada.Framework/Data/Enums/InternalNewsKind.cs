namespace Lada.Framework.Data.Enums;

/// <summary>Kind of internal news post.</summary>
public enum InternalNewsKind
{
    Notice = 1,
    News = 2,
    Policy = 3,
    Event = 4,
    Training = 5
}
