namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Whether a slip pays the customer (net positive) or collects from the customer (net negative).
/// The slip screens' PayableSlip is the slip the customer pays (completed with money received,
/// after its proof image); their ReceivableSlip is the payout, approved before it is paid.
/// </summary>
public enum CustomerReconciliationSlipType
{
    Payout = 1,
    Positive = Payout,
    ReceivableSlip = Payout,
    Collection = 2,
    Negative = Collection,
    PayableSlip = Collection,
    Refund = 3,
}
