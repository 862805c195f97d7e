namespace Lada.Framework.Data.Enums;

/// <summary>State of a request to change a customer manager.</summary>
public enum ManagerChangeRequestStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
