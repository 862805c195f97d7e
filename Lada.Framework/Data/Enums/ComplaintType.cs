namespace Lada.Framework.Data.Enums;

/// <summary>Subject of a customer complaint.</summary>
public enum ComplaintType
{
    DamagedGoods = 1,
    Lost = 2,
    Delayed = 3,
    PoorService = 4,
    Pricing = 5,
    Other = 6
}
