namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Whether a slip pays the customer (net positive) or collects from the customer (net negative).
/// </summary>
public enum CustomerReconciliationSlipType
{
    Payout = 1,
    Positive = Payout,
    PayableSlip = Payout,
    Collection = 2,
    Negative = Collection,
    ReceivableSlip = Collection,
    Refund = 3,
}
