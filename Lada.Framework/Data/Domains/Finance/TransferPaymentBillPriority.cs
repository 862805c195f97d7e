namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Priority of a transfer payment bill.
/// </summary>
public enum TransferPaymentBillPriority
{
    Low = 0,
    Normal = 1,
    Medium = Normal,
    High = 2,
}
