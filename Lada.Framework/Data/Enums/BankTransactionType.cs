namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kind of a bank statement line.
/// </summary>
public enum BankTransactionType
{
    Deposit = 1,
    Withdrawal = 2,
    TransferIn = 3,
    TransferOut = 4,
    Payment = 5,
    Fee = 6,
    Interest = 7,
    Other = 99,
}
