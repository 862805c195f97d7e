using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A user's own bank account, used to pay the user's expenses.
/// </summary>
public class UserBankAccount : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public User User { get; set; }
    public int BankId { get; set; }
    public Bank Bank { get; set; }
    public string AccountNumber { get; set; }
    public string AccountHolderName { get; set; }
    public bool IsDefault { get; set; }
    public string? Note { get; set; }
    public ICollection<Expense> Expenses { get; set; }
}
