namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of an expense.
/// </summary>
public enum ExpenseStatus
{
    Draft = 0,
    Pending = 1,
    PendingApproval = Pending,
    Approved = 2,
    Confirmed = Approved,
    Rejected = 3,
    Paid = 4,
    PaymentCompleted = Paid,
}
