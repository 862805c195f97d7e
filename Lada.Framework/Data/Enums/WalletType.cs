namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kind of a wallet (FenlelixWallet is 2); PersonalWallet is the same value as Personal.
/// </summary>
public enum WalletType
{
    Personal = 1,
    PersonalWallet = Personal,
    FenlelixWallet = 2,
    Cash = 3,
    CashierWallet = 4,
    COLLABORATOR_CASH = 5,
    Debit = 6,
}
