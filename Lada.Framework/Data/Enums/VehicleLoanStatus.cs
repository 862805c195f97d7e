namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a vehicle loan.
/// </summary>
public enum VehicleLoanStatus
{
    Active = 1,
    Completed = 2,
    Settled = 3,
}
