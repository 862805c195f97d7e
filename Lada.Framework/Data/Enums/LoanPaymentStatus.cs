namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a loan instalment.
/// </summary>
public enum LoanPaymentStatus
{
    Pending = 0,
    Unpaid = 1,
    Paid = 2,
    Late = 3,
    Overdue = Late,
}
