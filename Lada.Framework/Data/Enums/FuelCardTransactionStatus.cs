namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a fuel card statement line.
/// </summary>
public enum FuelCardTransactionStatus
{
    Pending = 0,
    Success = 1,
    Cancelled = 2,
}
