namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a loan settlement fee.
/// </summary>
public enum SettlementFeePaymentStatus
{
    Pending = 0,
    Approved = 1,
}
