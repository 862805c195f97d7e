namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a fuel card handover.
/// </summary>
public enum FuelCardHandoverStatus
{
    PendingConfirm = 0,
    Confirmed = 1,
    Returned = 2,
}
