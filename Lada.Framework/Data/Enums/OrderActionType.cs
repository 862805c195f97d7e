namespace Lada.Framework.Data.Enums;

/// <summary>
/// What a driver reports on an order from the app (its pickup, delivery and return buttons). The
/// order procedures receive it as @TrackActionType.
/// </summary>
public enum OrderActionType
{
    Pickup = 1,
    PickupFail = 2,
    Delivered = 3,
    DeliveredFail = 4,
    Return = 5,
    ReturnFail = 6,
}
