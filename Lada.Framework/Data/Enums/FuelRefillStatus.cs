namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a refuelling.
/// </summary>
public enum FuelRefillStatus
{
    Pending = 0,
    PendingApproval = Pending,
    Approved = 1,
    Rejected = 2,
    Completed = 3,
    Cancelled = 4,
}
