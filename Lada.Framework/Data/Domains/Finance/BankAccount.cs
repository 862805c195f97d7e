using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A company bank account whose statements are imported; CanCollectCod marks the accounts that may receive COD money.
/// </summary>
public class BankAccount : BaseEntityWithKey<int>
{
    public int BankId { get; set; }
    public Bank Bank { get; set; }
    public string AccountName { get; set; }
    public string AccountNumber { get; set; }
    public bool CanCollectCod { get; set; }
    public decimal CurrentBalance { get; set; }
    public DateTimeOffset? LastBalanceUpdate { get; set; }
    public DateTimeOffset? LastTransactionDate { get; set; }
    public int? ManagerUserId { get; set; }
    public User ManagerUser { get; set; }
    public ICollection<BankTransaction> BankTransactions { get; set; }
}
