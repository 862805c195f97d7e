namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kind of a wallet transaction (Deposit is 4); the upper-case names are the same values under older names.
/// </summary>
public enum TransactionType
{
    Income = 1,
    Expense = 2,
    Transfer = 3,
    Deposit = 4,
    Withdraw = 5,
    COD = 6,
    CODFee = 7,
    ShippingFee = 8,
    Collect = 9,
    CashTransfer = 10,
    WalletTransfer = 11,
    WalletLoad = 12,
    WalletAdjustment = 13,
    Adjustment = 14,
    CodSettlement = 15,
    DepositFromDriver = 16,
    DepositReceived = 17,
    ReceivedReconciliation = 18,
    ReceiveTransferFee = 19,
    AdvancePaid = 20,
    RefundPaid = 21,
    CreateRefund = 22,
    CreateSalaryAdvance = 23,
    PayrollAdvanceSettle = 24,
    PayrollDeposit = 25,
    CostumeFee = 26,
    DEPOSIT = Deposit,
    WITHDRAW = Withdraw,
    DRIVER_COLLECT = Collect,
    IMPORT = WalletLoad,
    ORDER_FEE = ShippingFee,
    RECONCILIATION = ReceivedReconciliation,
    SWAP = WalletTransfer,
    TRANSFER_AMOUNT = Transfer,
}
