namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a customer reconciliation slip; the ...Slip names are the same values under the names the slip screens use.
/// </summary>
public enum CustomerReconciliationSlipStatus
{
    Draft = 0,
    Pending = 1,
    PendingApproval = Pending,
    PendingSlip = Pending,
    Confirmed = 2,
    Approved = 3,
    ApprovedSlip = Approved,
    Rejected = 4,
    RejectedSlip = Rejected,
    Completed = 5,
    CompletedSlip = Completed,
    Cancelled = 6,
    Deleted = 7,
}
