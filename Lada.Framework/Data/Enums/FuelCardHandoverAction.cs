namespace Lada.Framework.Data.Enums;

/// <summary>
/// Step of a fuel card handover: the card is assigned to a holder, the holder confirms receiving
/// it, or gives it back.
/// </summary>
public enum FuelCardHandoverAction
{
    Assign = 1,
    Confirm = 2,
    Return = 3,
}
