namespace Lada.Framework.Data.Enums;

/// <summary>
/// How a loan settlement fee is paid.
/// </summary>
public enum SettlementPaymentMethod
{
    BankTransfer = 1,
    CashSalary = 2,
}
