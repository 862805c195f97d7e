namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a driver transfer slip.
/// </summary>
public enum DriverTransferSlipStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Cancelled = 3,
}
