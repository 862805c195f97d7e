/*
 * Records one wallet money movement, keyed by a Guid: type and direction, an amount split into
 * cash and transfer parts, the balance after it, date and text, links to a user, expense, income
 * or media, and the orders it carries.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance.Wallets;

/// <summary>
/// A movement of money in a wallet; a transfer between wallets is a pair sharing TransferGroupId.
/// </summary>
public class Transaction : BaseEntityWithKey<Guid>
{
    public int WalletId { get; set; }
    public Wallet Wallet { get; set; }
    public int? RelatedWalletId { get; set; }
    public Wallet RelatedWallet { get; set; }
    public TransactionType TransactionType { get; set; }
    public TransactionDirection TransactionDirection { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// CashAmount and TransferAmount are stored beside Amount, and this class does not check that
    /// they add up to it.
    /// </summary>
    public decimal CashAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public decimal BalanceAfterTransaction { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public string Description { get; set; }
    public string Note { get; set; }
    public int? FromUserId { get; set; }
    public Guid? ExpenseId { get; set; }
    public Guid? IncomeId { get; set; }
    public Guid? MediaId { get; set; }
    public Guid? TransferGroupId { get; set; }
    public ICollection<TransactionOrder> TransactionOrders { get; set; }
}
