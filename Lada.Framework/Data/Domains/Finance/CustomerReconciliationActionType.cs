namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// What was done to a customer reconciliation slip.
/// </summary>
public enum CustomerReconciliationActionType
{
    Created = 1,
    Updated = 2,
    Submitted = 3,
    Approved = 4,
    Rejected = 5,
    Completed = 6,
    Cancelled = 7,
    ApproveSlip = Approved,
    CompleteSlip = Completed,
    UploadProof = 8,
}
