namespace Lada.Framework.Data.Enums;

/// <summary>
/// How an expense is paid.
/// </summary>
public enum ExpensePaymentMethod
{
    Cash = 1,
    BankTransfer = 2,
    Transfer = BankTransfer,
    FuelCard = 3,
    Loan = 4,
    Budget = 5,
    Receive = 6,
}
