namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a loan instalment. Paid (1) and Late (3, paid after its due date) are the paid
/// states; the cash flow report counts them by those numbers.
/// </summary>
public enum LoanPaymentStatus
{
    Pending = 0,
    Paid = 1,
    Unpaid = 2,
    Late = 3,
    Overdue = Late,
}
