namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a fuel quota payment.
/// </summary>
public enum FuelQuotaPaymentStatus
{
    Pending = 0,
    Paid = 1,
}
