namespace Lada.Framework.Data.Enums;

/// <summary>
/// What was done to a fuel card.
/// </summary>
public enum FuelCardActionType
{
    Created = 1,
    Updated = 2,
    ResponsibleUserChange = 3,
    Frozen = 4,
    Unfrozen = 5,
    Returned = 6,
}
