/*
 * Company bank account row on BaseItem<int>: name, number and bank, the current balance with its
 * last update time, the manager's names, a transaction count and a CanCollectCod flag.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A company bank account in the account list.
/// </summary>
public class BankAccountItem : BaseItem<int>
{
    public string AccountName { get; set; }
    public string AccountNumber { get; set; }
    public string BankName { get; set; }
    public string BankCode { get; set; }
    public decimal CurrentBalance { get; set; }
    public DateTimeOffset? LastBalanceUpdate { get; set; }
    public DateTimeOffset? LastTransactionDate { get; set; }
    public string ManagerUserName { get; set; }
    public string ManagerFullName { get; set; }
    public int TransactionCount { get; set; }
    public bool CanCollectCod { get; set; }
}
