namespace Lada.Framework.Data.Enums;

/// <summary>Publishing state of an internal news post.</summary>
public enum InternalNewsStatus
{
    Draft = 0,
    Scheduled = 1,
    Published = 2,
    Archived = 3
}
