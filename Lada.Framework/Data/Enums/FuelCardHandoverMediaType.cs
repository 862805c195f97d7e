namespace Lada.Framework.Data.Enums;

/// <summary>
/// Whether a handover photo was taken when the card was received or returned.
/// </summary>
public enum FuelCardHandoverMediaType
{
    Receive = 1,
    Return = 2,
}
