namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of an expense. The cash flow report counts Pending as 1 and Paid (Confirmed, the state
/// that carries the PaymentsDate) as 3.
/// </summary>
public enum ExpenseStatus
{
    Draft = 0,
    Pending = 1,
    PendingApproval = Pending,
    Approved = 2,
    Paid = 3,
    PaymentCompleted = Paid,
    Confirmed = Paid,
    Rejected = 4,
}
