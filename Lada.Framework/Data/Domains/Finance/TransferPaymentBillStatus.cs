namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a transfer payment bill.
/// </summary>
public enum TransferPaymentBillStatus
{
    Draft = 0,
    Pending = 1,
    Approved = 2,
    Cancelled = 3,
}
