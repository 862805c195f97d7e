namespace Lada.Framework.Data.Enums;

/// <summary>
/// How a refuelling was paid.
/// </summary>
public enum FuelRefillPaymentMethod
{
    Cash = 1,
    FuelCard = 2,
}
