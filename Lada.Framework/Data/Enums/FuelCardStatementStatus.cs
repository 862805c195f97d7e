namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a fuel card statement.
/// </summary>
public enum FuelCardStatementStatus
{
    Unpaid = 0,
    Pending = Unpaid,
    ReadyToSubmit = 1,
    Submitted = 2,
    Returned = 3,
    PartiallyPaid = 4,
    Paid = 5,
    /// <summary>Past its due date and not fully paid.</summary>
    Overdue = 6,
}
