namespace Lada.Framework.Data.Enums;

/// <summary>State of a customer complaint.</summary>
public enum ComplaintStatus
{
    Draft = 0,
    Open = 1,
    Processing = 2,
    Resolved = 3,
    Cancelled = 4
}
