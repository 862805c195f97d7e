namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a reconciliation.
/// </summary>
public enum ReconciliationStatus
{
    Draft = 0,
    Pending = 1,
    Confirmed = 2,
    Transferred = 3,
    Cancelled = 4,
}
