namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a fuel card.
/// </summary>
public enum FuelCardStatus
{
    Available = 0,
    Active = 1,
    Frozen = 2,
    Blocked = 3,
    Expired = 4,
    Cancelled = 5,
}
