namespace Lada.Framework.Data.Enums;

/// <summary>
/// How a price line computes the fee.
/// </summary>
public enum PriceType
{
    PriceDefault = 0,
    FixPrice = 1,
    StepPrice = 2,
    RangeStepPrice = 3,
    ByWeight = 4,
    Quantity = 5,
    Amount = 6,
    Pickup = 7,
    NoiHat = 8,
    InternalOrder = 9,
}
